/*
 * Declares a single awaitable initialization method for implementers.
 */
namespace Shared.Ui.Interfaces
{
    public interface IAsyncInitializable
    {
        Task EnsureInitializedAsync();
    }
}
