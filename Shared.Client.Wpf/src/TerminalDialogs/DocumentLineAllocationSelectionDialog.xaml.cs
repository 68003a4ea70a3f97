using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Processors;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Edits an allocation that leaves stock: the stock it is taken from (location, lot, handling
/// unit), chosen from the stock of the line's product or by scanning a pallet or item label, and
/// its quantity. Stock on the document's own pallets is not offered. Works on the given allocation
/// and returns it only on confirm.
/// </summary>
[ObservableObject]
public partial class DocumentLineAllocationSelectionDialog : TerminalDialog
{
    private readonly bool _isReadOnly;
    private readonly DocumentLineAllocation _allocation;
    private readonly BarcodeProcessor _barcodeProcessor;

    /// <summary>The edited allocation; null when the dialog was cancelled or closed.</summary>
    public DocumentLineAllocation? Result { get; private set; }

    public string ProductName { get; }

    public ObservableCollection<StockLevel> StockLevels { get; } = [];

    [ObservableProperty]
    private StockLevel? selectedStockLevel;

    [ObservableProperty]
    private decimal quantity;

    [ObservableProperty]
    private string scanText = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    public DocumentLineAllocationSelectionDialog(bool isReadOnly, Document document, DocumentLine documentLine,
        DocumentLineAllocation allocation, List<HandlingUnit> handlingUnits, BarcodeProcessor barcodeProcessor)
    {
        DataContext = this;
        _isReadOnly = isReadOnly;
        _allocation = allocation;
        _barcodeProcessor = barcodeProcessor;
        ProductName = (allocation.Product ?? documentLine.Product)?.Name + " " + document.Barcode;
        quantity = allocation.Quantity;
        InitializeComponent();

        _ = LoadAsync(allocation.ProductId ?? documentLine.ProductId, handlingUnits.Select(h => h.Id).ToHashSet());
    }

    private async Task LoadAsync(Guid? productId, HashSet<Guid?> ownHandlingUnitIds)
    {
        try
        {
            var levels = await ServiceLocator.GetRequiredService<IInventoryService>().GetStockLevelsAsync(
                new InventoryFilter { ProductIds = [productId!.Value], IncludeTransit = false }, false, true);
            foreach (var level in levels.Where(l => !ownHandlingUnitIds.Contains(l.HandlingUnitId)))
            {
                StockLevels.Add(level);
            }

            SelectedStockLevel = StockLevels.FirstOrDefault(l => l.LocationId == _allocation.OriginLocationId
                && l.LotId == _allocation.LotId && l.HandlingUnitId == _allocation.OriginHandlingUnitId);
        }
        catch (Exception ex)
        {
            Message = "Erro ao carregar stock: " + ex.Message;
        }
    }

    /// <summary>A scanned pallet label, or an item label of the line's product with its lot, selects that stock.</summary>
    [RelayCommand]
    private void Scan()
    {
        var reading = _barcodeProcessor.Read(ScanText);
        ScanText = string.Empty;
        if (reading.Product != null && reading.Product.Id != _allocation.ProductId)
        {
            Message = "Produto lido não corresponde à linha: " + reading.Product.Name;
            return;
        }

        var stockLevel = StockLevels.FirstOrDefault(l => reading.Matches(l.HandlingUnit))
            ?? StockLevels.FirstOrDefault(l => reading.Matches(l.Lot));
        Message = stockLevel == null ? "Stock não encontrado: " + reading.Code : string.Empty;
        SelectedStockLevel = stockLevel ?? SelectedStockLevel;
    }

    [RelayCommand]
    private void Confirm()
    {
        if (_isReadOnly || SelectedStockLevel == null || Quantity <= 0)
        {
            Message = "Escolha o stock e uma quantidade";
            return;
        }

        var stock = SelectedStockLevel;
        (_allocation.OriginLocation, _allocation.OriginLocationId) = (stock.Location, stock.LocationId);
        (_allocation.Lot, _allocation.LotId) = (stock.Lot, stock.LotId);
        (_allocation.OriginHandlingUnit, _allocation.OriginHandlingUnitId) = (stock.HandlingUnit, stock.HandlingUnitId);
        _allocation.Quantity = Quantity;
        Result = _allocation;
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        Close();
    }
}
