using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;
using Shared.Common.Util;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The RM (goods receipt) document editor behind DocumentRMDetailDialog: blank, or from a supplier delivery note
/// (RF), taking its supplier and what is still to receive of each RF line. Each line carries one allocation into
/// the header's destination, with the line's lot.
/// </summary>
public partial class DocumentRMDetailViewModel : DocumentDetailViewModelBase
{
    // Lot codes as loaded, so an edited code on a stored lot becomes a new lot instead of being lost.
    private Dictionary<Guid, string> _loadedLotCodes = [];

    [ObservableProperty]
    private Supplier? _supplier;

    public ObservableCollection<Location> DestinationLocations => Locations;

    protected override IRelayCommand CounterpartSearchCommand => SupplierSearchCommand;

    public DocumentRMDetailViewModel(Guid? documentId = null, Guid? fromDocumentId = null)
        : base(documentId, fromDocumentId, "RM", DocumentUtil.DocumentRMIncludes, DocumentUtil.DocumentRFIncludes)
    {
    }

    protected override void Prepare(DocumentModel model, Document? from)
    {
        model.DestinationLocation = Locations.FirstOrDefault();
        Supplier = from?.Supplier;
    }

    protected override DocumentLine LineFrom(DocumentLine fromLine, decimal left)
    {
        var line = NewLine();
        line.OrderedQuantity = fromLine.Quantity;
        line.Quantity = Math.Max(left, 0);
        return line;
    }

    protected override DocumentLine NewLine() => new() { DocumentLineAllocations = [new DocumentLineAllocation { Lot = new Lot() }] };

    protected override void OnLoad(Document document)
    {
        // Every line is edited through one allocation with a lot, made here when the line has none.
        foreach (var line in document.DocumentLines)
        {
            if (line.DocumentLineAllocations.Count == 0)
            {
                line.DocumentLineAllocations.Add(new DocumentLineAllocation());
            }
            line.DocumentLineAllocations[0].Lot ??= new Lot();
        }
        _loadedLotCodes = document.DocumentLines.Select(l => l.DocumentLineAllocations[0].Lot!)
            .Where(l => l.Id != null).DistinctBy(l => l.Id).ToDictionary(l => l.Id!.Value, l => l.Code);

        document.DestinationLocation = Locations.FirstOrDefault(l => l.Id == document.DestinationLocationId) ?? document.DestinationLocation;
        Supplier = document.Supplier;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void SupplierSearch()
    {
        var dialog = new SupplierSearchDialog(new SupplierFilter { IsActive = true });
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            Supplier = dialog.Result;
        }
    }

    protected override Document? GetDocumentToSave()
    {
        if (Supplier == null || DocumentModel.DestinationLocation == null)
        {
            _messageDialogService.ShowError(Supplier == null ? "Fornecedor inválido ou vazio" : "Local de Destino inválido ou vazio", "Erro Validação");
            return null;
        }

        // Each line's single allocation receives the line's product, quantity and unit into the destination.
        foreach (var line in DocumentModel.DocumentLines)
        {
            var allocation = line.DocumentLineAllocations[0];
            allocation.Product = line.Product;
            allocation.Quantity = line.Quantity;
            allocation.SelectedUomOption = line.SelectedUomOption;
            allocation.DestinationLocation = DocumentModel.DestinationLocation;
        }

        // The supplier and lots are set on the copy, so a failed save leaves the screen as it was.
        var clone = base.GetDocumentToSave()!;
        (clone.Supplier, clone.SupplierId) = (Supplier, Supplier.Id);
        foreach (var allocation in clone.DocumentLines.SelectMany(l => l.DocumentLineAllocations))
        {
            var lot = allocation.Lot;
            if (string.IsNullOrWhiteSpace(lot?.Code))
            {
                (allocation.Lot, allocation.LotId) = (null, null);
            }
            else if (lot.Id == null || _loadedLotCodes.GetValueOrDefault(lot.Id.Value) != lot.Code)
            {
                allocation.Lot = new Lot { Code = lot.Code.Trim(), ProductId = allocation.ProductId, SeriesId = clone.SeriesId };
            }
        }

        return clone;
    }
}
