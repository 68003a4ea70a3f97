// Stand-in for the backend server: stock computed from the stock movements of saved documents.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace ApiServer.Services;

/// <summary>
/// Stock per product, packaging, location, lot and handling unit, from the allocations of the stored documents:
/// out of the origin, into the destination (an allocation without locations takes the document's), for locations
/// that hold stock. Documents whose status is "open" or "draft" have not moved anything yet: they only reserve
/// what they take out (Quantity is the physical stock, Available what is not reserved); "canceled" ones count not
/// at all; "in_transit" ones (a GT on its way) put what they move in the transit location, not the destination.
/// Quantities are in the allocation's main unit when it has a conversion, else in its own unit.
/// </summary>
public class InventoryService(StandInDbContext db)
{
    private record Move(Guid ProductId, Guid? ProductPackagingId, Guid LocationId, Guid? LotId, Guid? HandlingUnitId,
        Guid? UomId, decimal Quantity, bool Physical, DateTime Date);

    public async Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter, bool loadProducts, bool loadLots)
    {
        var levels = await FilteredLevelsAsync(filter);
        var productIds = levels.Select(l => l.ProductId!.Value).ToList();
        var products = await db.Set<Product>().WithIncludes(loadProducts
                ? ["ProductType", "UOM", "EggGrade", "EggDefect", "EggProductionSystem", "ProductUoms.UOM", "ProductPackagings"]
                : [])
            .Where(p => productIds.Contains(p.Id!.Value)).ToDictionaryAsync(p => p.Id!.Value);
        var lots = await db.Set<Lot>().WithIncludes(["LotType", "TradeLot", "EggProductionSystem"]).ToDictionaryAsync(l => l.Id!.Value);
        var handlingUnits = await db.Set<HandlingUnit>().WithIncludes(["PackSpec"]).ToDictionaryAsync(h => h.Id!.Value);
        var locations = await db.Set<Location>().AsNoTracking().ToDictionaryAsync(l => l.Id!.Value);
        var uoms = await db.Set<UOM>().AsNoTracking().ToDictionaryAsync(u => u.Id!.Value);
        var packagings = await db.Set<ProductPackaging>().AsNoTracking().ToDictionaryAsync(p => p.Id!.Value);
        foreach (var level in levels)
        {
            level.Product = loadProducts ? products.GetValueOrDefault(level.ProductId!.Value) : null;
            level.Lot = loadLots && level.LotId != null ? lots.GetValueOrDefault(level.LotId.Value) : null;
            level.HandlingUnit = level.HandlingUnitId != null ? handlingUnits.GetValueOrDefault(level.HandlingUnitId.Value) : null;
            level.Location = locations.GetValueOrDefault(level.LocationId!.Value);
            level.UOM = level.UOMId != null ? uoms.GetValueOrDefault(level.UOMId.Value) : null;
            level.ProductPackaging = level.ProductPackagingId != null ? packagings.GetValueOrDefault(level.ProductPackagingId.Value) : null;
        }
        return levels;
    }

    /// <summary>The handling units with stock in the location, of products of the type when one is given.</summary>
    public async Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId)
    {
        var levels = await FilteredLevelsAsync(new InventoryFilter
        {
            LocationIds = [locationId],
            ProductTypeIds = productTypeId != null ? [productTypeId.Value] : null,
            IncludeVirtual = true,
            IncludeTransit = true,
        });
        var ids = levels.Where(l => l.HandlingUnitId != null).Select(l => l.HandlingUnitId!.Value).Distinct().ToList();
        return await db.Set<HandlingUnit>().WithIncludes(["PackSpec"]).Where(h => ids.Contains(h.Id!.Value)).ToListAsync();
    }

    public async Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(InventoryFilter filter)
    {
        return (await FilteredLevelsAsync(filter)).GroupBy(l => l.ProductId!.Value).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
    }

    /// <summary>
    /// One row per packaging material of the pack spec (materials and separators of its levels): what one line of
    /// <paramref name="quantity"/> needs (one per material and level for each full or started pack of TotalQuantity)
    /// and what the location has available.
    /// </summary>
    public async Task<List<PackagingMaterialStockModel>> GetPackagingMaterialStockAsync(PackSpecProduct packSpecProduct, decimal quantity, Guid locationId)
    {
        var packSpec = await db.Set<PackSpec>()
            .WithIncludes(["PackSpecLevels.PackSpecMaterials.Product", "PackSpecLevels.PackSpecMaterials.SeparatorProduct"])
            .FirstOrDefaultAsync(p => p.Id == packSpecProduct.PackSpecId);
        if (packSpec == null)
        {
            return [];
        }
        var packs = packSpecProduct.TotalQuantity > 0 ? Math.Ceiling(quantity / packSpecProduct.TotalQuantity) : 1;
        var levels = await FilteredLevelsAsync(new InventoryFilter { LocationIds = [locationId], IncludeVirtual = true, IncludeTransit = true });
        return packSpec.PackSpecLevels.SelectMany(l => l.PackSpecMaterials)
            .SelectMany(m => new[] { m.Product, m.SeparatorProduct })
            .Where(p => p != null)
            .GroupBy(p => p!.Id)
            .Select(g => new PackagingMaterialStockModel
            {
                Product = g.First()!,
                RequiredQuantity = packs * g.Count(),
                AvailableQuantity = levels.Where(l => l.ProductId == g.Key).Sum(l => l.Available),
            }).ToList();
    }

    /// <summary>Stock levels (without navigations) with stock, that the filter lets through.</summary>
    public async Task<List<StockLevel>> FilteredLevelsAsync(InventoryFilter filter)
    {
        var locations = await db.Set<Location>().Select(l => new
        {
            l.Id,
            l.ParentId,
            Virtual = EF.Property<bool>(l, "IsVirtual"),
            Transit = EF.Property<bool>(l, "IsTransit"),
        }).ToDictionaryAsync(l => l.Id!.Value);
        var products = await db.Set<Product>().Select(p => new { p.Id, p.ProductTypeId, p.EggDefectId }).ToDictionaryAsync(p => p.Id!.Value);

        return (await ComputeLevelsAsync()).Where(l =>
        {
            var location = locations[l.LocationId!.Value];
            var product = products[l.ProductId!.Value];
            return (filter.LocationIds == null || filter.LocationIds.Contains(l.LocationId.Value))
                && (filter.ProductIds == null || filter.ProductIds.Contains(l.ProductId.Value))
                && (filter.ProductTypeIds == null || (product.ProductTypeId != null && filter.ProductTypeIds.Contains(product.ProductTypeId.Value)))
                && (filter.BuildingId == null || location.Id == filter.BuildingId || location.ParentId == filter.BuildingId)
                && (filter.HandlingUnitId == null || l.HandlingUnitId == filter.HandlingUnitId)
                && (filter.HasDefect == null || (product.EggDefectId != null) == filter.HasDefect)
                && (filter.IncludeVirtual || !location.Virtual)
                && (filter.IncludeTransit || !location.Transit);
        }).ToList();
    }

    /// <summary>An allocation that takes <paramref name="quantity"/> of the level out of its location, in its unit.</summary>
    public static DocumentLineAllocation Take(StockLevel level, decimal quantity, Guid? destinationLocationId = null, Guid? destinationHandlingUnitId = null) => new()
    {
        ProductId = level.ProductId,
        ProductPackagingId = level.ProductPackagingId,
        OriginLocationId = level.LocationId,
        DestinationLocationId = destinationLocationId,
        LotId = level.LotId,
        OriginHandlingUnitId = level.HandlingUnitId,
        DestinationHandlingUnitId = destinationHandlingUnitId,
        UOMId = level.UOMId,
        MainUOMId = level.UOMId,
        Quantity = quantity,
        UOMToMainNumerator = 1,
        UOMToMainDenominator = 1,
    };

    private async Task<List<StockLevel>> ComputeLevelsAsync()
    {
        var stockLocationIds = (await db.Set<Location>().Where(l => EF.Property<bool>(l, "HasStock"))
            .Select(l => l.Id!.Value).ToListAsync()).ToHashSet();
        var statusCodes = await db.Set<DocumentStatus>().ToDictionaryAsync(s => s.Id!.Value, s => s.Code);
        var transitId = await db.Set<Location>().Where(l => EF.Property<bool>(l, "IsTransit")).Select(l => l.Id).FirstOrDefaultAsync();
        var documents = await db.Set<Document>().WithIncludes(["DocumentLines.DocumentLineAllocations"]).ToListAsync();

        var moves = new List<Move>();
        foreach (var document in documents)
        {
            var status = document.DocumentStatusId is Guid statusId ? statusCodes.GetValueOrDefault(statusId) : null;
            if (status == "canceled")
            {
                continue;
            }
            var physical = status is not ("open" or "draft");
            // A receipt (RM) line without allocations (an eggs receipt's) moves its own quantity.
            foreach (var a in document.DocumentLines.SelectMany(l => l.DocumentLineAllocations.Count == 0 && document.DocumentTypeId == DocumentType.RMId
                ? [new DocumentLineAllocation { ProductId = l.ProductId, UOMId = l.UOMId, Quantity = l.Quantity }]
                : l.DocumentLineAllocations).Where(a => a.ProductId != null))
            {
                var quantity = a.UOMToMainDenominator > 0 ? a.Quantity * a.UOMToMainNumerator / a.UOMToMainDenominator : a.Quantity;
                var uomId = a.MainUOMId ?? a.UOMId;
                if ((a.OriginLocationId ?? document.OriginLocationId) is Guid from && stockLocationIds.Contains(from))
                {
                    moves.Add(new Move(a.ProductId!.Value, a.ProductPackagingId, from, a.LotId, a.OriginHandlingUnitId, uomId, -quantity, physical, document.Date));
                }
                if (physical && (status == "in_transit" ? transitId : a.DestinationLocationId ?? document.DestinationLocationId) is Guid to
                    && stockLocationIds.Contains(to))
                {
                    moves.Add(new Move(a.ProductId!.Value, a.ProductPackagingId, to, a.LotId, a.DestinationHandlingUnitId, uomId, quantity, true, document.Date));
                }
            }
        }

        return moves.GroupBy(m => (m.ProductId, m.ProductPackagingId, m.LocationId, m.LotId, m.HandlingUnitId))
            .Select(g =>
            {
                var quantity = g.Where(m => m.Physical).Sum(m => m.Quantity);
                return new StockLevel
                {
                    ProductId = g.Key.ProductId,
                    ProductPackagingId = g.Key.ProductPackagingId,
                    LocationId = g.Key.LocationId,
                    LotId = g.Key.LotId,
                    HandlingUnitId = g.Key.HandlingUnitId,
                    UOMId = g.Select(m => m.UomId).FirstOrDefault(u => u != null),
                    Quantity = quantity,
                    Available = quantity + g.Where(m => !m.Physical).Sum(m => m.Quantity),
                    LastEnteredAt = g.Where(m => m.Quantity > 0).Select(m => m.Date).DefaultIfEmpty().Max(),
                };
            })
            .Where(l => l.Quantity > 0)
            .ToList();
    }
}
