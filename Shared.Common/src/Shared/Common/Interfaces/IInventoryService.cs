/*
 * Stock queries over an InventoryFilter: stock levels, optionally with their products and lots
 * loaded, the handling units in one location, optionally narrowed to one product type, and current
 * stock per product id.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface IInventoryService
{
    Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter, bool loadProducts, bool loadLots);

    Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId);

    /// <summary>Current stock per product id.</summary>
    Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(InventoryFilter filter);
}
