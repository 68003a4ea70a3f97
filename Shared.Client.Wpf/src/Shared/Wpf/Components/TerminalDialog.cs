using System.Windows;

namespace Shared.Wpf.Components;

/// <summary>
/// Base of the terminal's modal dialogs: centred over the active window (or the screen), sized
/// for a touch terminal, with large text. It does not implement INotifyPropertyChanged, so a
/// derived dialog can carry [ObservableObject].
/// </summary>
public class TerminalDialog : Window
{
    public TerminalDialog()
    {
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontSize = 18;

        var screenWidth = SystemParameters.WorkArea.Width;
        var screenHeight = SystemParameters.WorkArea.Height;
        Width = screenWidth * 0.9;
        Height = screenHeight * 0.9;

        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);
        if (owner != null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
