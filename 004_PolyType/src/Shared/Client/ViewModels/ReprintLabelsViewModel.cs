using Shared.Common.Entities;

namespace Shared.Client.ViewModels;

/// <summary>
/// Label reprint dialog: lists the documents of one type received into the chosen warehouse, newest
/// first, and prints the pallet labels of the selected one again (one copy each) with the given
/// printer and report.
/// </summary>
public class ReprintLabelsViewModel : ReprintDocumentViewModel
{
    public ReprintLabelsViewModel(DocumentType documentType, string printer, string reportFileId, List<Location> warehouses, Location? selectedWarehouse)
        : base(documentType, printer, reportFileId, warehouses, selectedWarehouse)
    {
    }

    protected override Task PrintAsync(Guid documentId)
    {
        return _documentPrintingService.PrintPalletLabels(documentId, _printer, _reportFileId, 1);
    }
}
