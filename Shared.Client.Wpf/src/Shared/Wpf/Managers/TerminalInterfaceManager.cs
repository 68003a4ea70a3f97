using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Shared.Wpf.Managers;

/// <summary>
/// Receives scanner input, which arrives as keyboard text ending in a carriage return: the
/// characters typed into the application's main window are gathered until the return, and the
/// gathered line is handed to InputReceivedAsync in one call. Empty lines are dropped. Input in
/// other windows (dialogs) is left to them. A single delegate is held, so assigning it replaces
/// any handler set earlier.
/// </summary>
public class TerminalInterfaceManager
{
    private readonly StringBuilder _buffer = new();

    public Func<string, Task>? InputReceivedAsync { get; set; }

    public TerminalInterfaceManager()
    {
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), true);
        // A control that handles the Enter key (a Button, a DataGrid) stops its "\r" text input,
        // so the return is also taken from the key itself; the second of the two finds an empty
        // buffer and is dropped.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
    }

    private static bool IsMainWindow(object sender) => sender is Window window && window == Application.Current?.MainWindow;

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsMainWindow(sender) || e.Key != Key.Enter)
        {
            return;
        }

        await FlushAsync();
    }

    private async void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!IsMainWindow(sender))
        {
            return;
        }

        foreach (var c in e.Text)
        {
            if (c == '\r' || c == '\n')
            {
                await FlushAsync();
            }
            else
            {
                _buffer.Append(c);
            }
        }
    }

    private async Task FlushAsync()
    {
        var line = _buffer.ToString();
        _buffer.Clear();
        if (line.Length == 0 || InputReceivedAsync is not { } handler)
        {
            return;
        }

        await handler(line);
    }
}
