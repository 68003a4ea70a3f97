using Microsoft.Extensions.Logging;
using Shared.Ui.Interfaces;

namespace Shared;

public static class TaskExtensions
{
    /// <summary>
    /// Awaits a task that is started without being awaited by its caller and logs its exception under the
    /// given name instead of leaving it unobserved.
    /// </summary>
    public static async Task LogExceptions(this Task task, ILogger logger, string name)
    {
        try
        {
            await task;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "{Name} failed", name);
        }
    }

    /// <summary>
    /// Awaits a task that is started without being awaited by its caller and shows its exception to the user
    /// instead of leaving it unobserved.
    /// </summary>
    public static async Task ShowExceptions(this Task task, IMessageDialogService messageDialogService)
    {
        try
        {
            await task;
        }
        catch (Exception exception)
        {
            messageDialogService.ShowError(exception.Message, "Erro");
        }
    }
}
