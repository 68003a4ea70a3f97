namespace Shared.Wpf.Interfaces;

/// <summary>
/// Implemented by a screen's view model that takes scanner text: the terminal hands each complete
/// scan of the current screen to it.
/// </summary>
public interface ITextInputHandler
{
    Task HandleTextInputAsync(string text);
}
