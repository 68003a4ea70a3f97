using System.Collections.ObjectModel;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;

namespace Shared.Client.ViewModels;

/// <summary>
/// Label reprint dialog: lists the documents of one type received into the chosen warehouse, newest
/// first, and the pallets of the selected one, and prints the labels of the chosen pallets (all of
/// them when none is chosen) again, one copy each, with the given printer and report.
/// </summary>
public class ReprintLabelsViewModel : ReprintDocumentViewModel
{
    public static readonly string[] PalletIncludes = ["DocumentLines.DocumentLineAllocations.DestinationHandlingUnit"];

    private readonly IDocumentService _documents = ServiceLocator.GetRequiredService<IDocumentService>();

    public ReprintLabelsViewModel(DocumentType documentType, string printer, string reportFileId, List<Location> warehouses, Location? selectedWarehouse)
        : base(documentType, printer, reportFileId, warehouses, selectedWarehouse)
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SelectedDocument))
            {
                _ = RefreshPalletsAsync();
            }
        };
    }

    /// <summary>The pallets the selected document received.</summary>
    public ObservableCollection<HandlingUnit> Pallets { get; } = [];

    /// <summary>The pallets whose labels are printed; kept by the dialog from its list's selection.</summary>
    public List<HandlingUnit> ChosenPallets { get; } = [];

    private async Task RefreshPalletsAsync()
    {
        var documentId = SelectedDocument?.Id;
        var document = documentId == null ? null : await _documents.FindByIdAsync(documentId.Value, PalletIncludes);
        var pallets = document?.DocumentLines.SelectMany(l => l.DocumentLineAllocations)
            .Select(a => a.DestinationHandlingUnit).OfType<HandlingUnit>().DistinctBy(h => h.Id).ToList() ?? [];

        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            ChosenPallets.Clear();
            Pallets.Clear();
            foreach (var pallet in pallets)
            {
                Pallets.Add(pallet);
            }
        });
    }

    protected override Task PrintAsync(Guid documentId)
    {
        var identifiers = ChosenPallets.Count > 0 ? ChosenPallets.Select(p => p.HandlingUnitIdentifier).ToList() : null;
        return _documentPrintingService.PrintPalletLabels(documentId, _printer, _reportFileId, 1, identifiers);
    }
}
