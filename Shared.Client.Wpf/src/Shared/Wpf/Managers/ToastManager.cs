using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Shared.Client.Interfaces;

namespace Shared.Wpf.Managers;

/// <summary>
/// Shows each notification in a small borderless window that closes itself after a few seconds.
/// The window is not activated, so keyboard and scanner input stay with the window that has them.
/// The area "WindowArea" places it in the bottom-right corner of the application's main window;
/// any other area, or none, in the bottom-right corner of the screen. Several toasts stack upwards.
/// Callers may be on any thread; the window is built on the UI thread.
/// </summary>
public class ToastManager : IToastManager
{
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(4);
    private const double ToastWidth = 360;
    private const double Gap = 10;
    private readonly List<Window> _openToasts = new();

    public void Show(string message, string title = "", string area = "")
    {
        ShowToast(message, title, area, Color.FromRgb(0x2E, 0x7D, 0x32));
    }

    public void ShowError(string message, string title = "", string area = "")
    {
        ShowToast(message, string.IsNullOrEmpty(title) ? "Erro" : title, area, Color.FromRgb(0xC6, 0x28, 0x28));
    }

    private void ShowToast(string message, string title, string area, Color background)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var panel = new StackPanel { Margin = new Thickness(12) };
            if (!string.IsNullOrEmpty(title))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = title,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    FontSize = 18,
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
            });

            var toast = new Window
            {
                Content = panel,
                Background = new SolidColorBrush(background),
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Width = ToastWidth,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };

            // A click closes the toast early.
            toast.MouseLeftButtonUp += (_, _) => toast.Close();
            toast.Closed += (_, _) => _openToasts.Remove(toast);

            // The height is known only after layout, so the window is placed once it has rendered.
            toast.ContentRendered += (_, _) => Place(toast, area);
            toast.Left = -10000;
            toast.Top = -10000;

            _openToasts.Add(toast);
            toast.Show();

            var timer = new DispatcherTimer { Interval = Duration };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                toast.Close();
            };
            timer.Start();
        });
    }

    private void Place(Window toast, string area)
    {
        var bounds = SystemParameters.WorkArea;
        var mainWindow = Application.Current.MainWindow;
        if (area == "WindowArea" && mainWindow is { IsVisible: true } && mainWindow != toast)
        {
            bounds = mainWindow.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea
                : new Rect(mainWindow.Left, mainWindow.Top, mainWindow.ActualWidth, mainWindow.ActualHeight);
        }

        // Toasts opened earlier and still open sit below this one.
        var offset = _openToasts.TakeWhile(t => t != toast).Sum(t => t.ActualHeight + Gap);

        toast.Left = bounds.Right - toast.ActualWidth - Gap;
        toast.Top = bounds.Bottom - toast.ActualHeight - Gap - offset;
    }
}
