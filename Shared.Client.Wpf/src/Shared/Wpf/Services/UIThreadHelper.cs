using System.Windows;
using System.Windows.Threading;
using Shared.Ui.Interfaces;

namespace Shared.Wpf.Services;

/// <summary>
/// Runs work on the application's dispatcher, inline when the caller is already on the UI thread.
/// </summary>
public class UIThreadHelper : IUIThreadHelper
{
    private static Dispatcher Dispatcher => Application.Current.Dispatcher;

    public void RunOnUIThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.Invoke(action);
    }

    public Task RunOnUIThreadAsync(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return Dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// The returned task completes after the awaited work, not just after the dispatch.
    /// </summary>
    public Task RunOnUIThreadAsync(Func<Task> asyncAction)
    {
        if (Dispatcher.CheckAccess())
        {
            return asyncAction();
        }

        return Dispatcher.InvokeAsync(asyncAction).Task.Unwrap();
    }
}
