namespace Shared.Client.Interfaces;

/// <summary>
/// Modal dialog to find an earlier document and print it again.
/// </summary>
public interface IReprintDocumentDialog
{
    bool? ShowDialog();
}
