namespace Shared.Client.Interfaces;

/// <summary>
/// Shows short, non-blocking notifications.
/// </summary>
public interface IToastManager
{
    void Show(string message, string title = "", string area = "");

    void ShowError(string message, string title = "", string area = "");
}
