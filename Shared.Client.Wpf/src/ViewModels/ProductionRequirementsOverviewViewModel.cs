/*
 * Loads, once and in the background from the constructor, today's outstanding customer order
 * demand and the current stock at one location, then fills Items for binding. Demand entries whose
 * product has no egg production system are dropped, and when a system id is given only that
 * system's products stay. The rest are grouped by product and unit, their quantities summed,
 * paired with the product's stock and sorted by earliest promised delivery date, then by product
 * name. Any failure is shown in an error dialog, and IsBusy is true for the whole load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>One egg product that open customer orders wait for, in one unit, with the stock at the run's destination.</summary>
public record ProductionRequirementItem(Product Product, UOM Uom, decimal Quantity, decimal Stock, DateTime? PromisedDeliveryDate);

/// <summary>
/// What the production has to make: the egg products that confirmed customer orders still wait for, with the stock
/// already at the run's destination location. A given production system keeps only its products.
/// </summary>
public partial class ProductionRequirementsOverviewViewModel : ObservableObject
{
    private readonly IDocumentService _documentService;
    private readonly IInventoryService _inventoryService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly Guid _destinationLocationId;
    private readonly Guid? _eggProductionSystemId;

    public ObservableCollection<ProductionRequirementItem> Items { get; } = [];

    [ObservableProperty] private bool _isBusy;

    public ProductionRequirementsOverviewViewModel(Guid destinationLocationId, Guid? eggProductionSystemId)
    {
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _destinationLocationId = destinationLocationId;
        _eggProductionSystemId = eggProductionSystemId;

        // The constructor does not wait for the load; LoadAsync catches its own errors, so the
        // discarded task reports them through the dialog.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var demand = await _documentService.GetOutstandingOrderDemandAsync(DateTime.Today);
            var stock = await _inventoryService.GetCurrentStockForProductsAsync(new InventoryFilter { LocationIds = [_destinationLocationId] });

            // For example, two entries of product P in the same unit for 10 and 5 become one item
            // of 15 with the earlier promised date. Stock is looked up by product id alone, so one
            // product in two units shows the same stock on both rows. Items with no promised date
            // sort first.
            var requirements = demand
                .Where(e => e.Product.EggProductionSystemId != null
                    && (_eggProductionSystemId == null || e.Product.EggProductionSystemId == _eggProductionSystemId))
                .GroupBy(e => (e.Product.Id, e.Uom.Id))
                .Select(g => new ProductionRequirementItem(g.First().Product, g.First().Uom, g.Sum(e => e.TotalQuantity),
                    stock.GetValueOrDefault(g.Key.Item1!.Value), g.Min(e => e.PromisedDeliveryDate)))
                .OrderBy(r => r.PromisedDeliveryDate)
                .ThenBy(r => r.Product.Name);

            // Items is replaced only after both queries have succeeded, so a failed load leaves
            // the earlier list in place.
            Items.Clear();
            foreach (var requirement in requirements)
            {
                Items.Add(requirement);
            }
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError($"Erro ao carregar necessidades: {ex.Message}", "Erro interno");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
