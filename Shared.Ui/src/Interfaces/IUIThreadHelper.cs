/*
 * Declares running a delegate on the UI thread, with void and Task-returning overloads.
 */
namespace Shared.Ui.Interfaces
{
    public interface IUIThreadHelper
    {
        void RunOnUIThread(Action action);
        Task RunOnUIThreadAsync(Action action);
        Task RunOnUIThreadAsync(Func<Task> asyncAction);
    }
}
