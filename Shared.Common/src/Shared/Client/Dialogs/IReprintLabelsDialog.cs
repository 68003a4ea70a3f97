namespace Shared.Client.Dialogs;

/// <summary>
/// Modal dialog to print the pallet labels of earlier documents again.
/// </summary>
public interface IReprintLabelsDialog
{
    bool? ShowDialog();
}
