namespace Shared.Client.Processors;

/// <summary>
/// Reads scanned codes for a screen and the allocation dialogs it opens. The screen initialises it
/// once before use.
/// </summary>
public class BarcodeProcessor
{
    /// <summary>
    /// Prepares the processor. Nothing is loaded yet: the code readings come with the allocation
    /// dialogs that receive the processor.
    /// </summary>
    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }
}
