using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;

namespace Shared.Common.Services;

/// <summary>
/// Works out what a production run needs brought to its egg grader. The needs are the materials of the packagings
/// of the run's unfinished products (ProductPackaging.ProductPackagingLines): one requirement per material, with one
/// line per packaging that uses it and the material quantity per packaging unit. A requirement is required when a
/// product in production ("inProgress") uses it. Stock is the available stock of the material at the grader's
/// virtual locations, i.e. what has already been replenished.
/// </summary>
public class ProductionReplenishmentService(ILocationService locationService, IInventoryService inventoryService)
{
    /// <summary>
    /// Whether the product's packaging (the next one when <paramref name="useNextPackaging"/>) has its necessary
    /// replenishments: it uses at least one material and the grader holds at least one packaging unit's worth of each.
    /// </summary>
    public async Task<bool> HasNecessaryReplenishmentsAsync(ProductionRunModel productionRun, Guid productionRunProductId, bool useNextPackaging)
    {
        var lines = (await CalculateReplenishmentsAsync(productionRun, productionRunProductId, useNextPackaging, false, true))
            .SelectMany(r => r.Lines)
            .ToList();

        return lines.Count > 0 && lines.All(l => l.Parent.Stock >= l.Quantity);
    }

    /// <summary>
    /// The run's requirements, for one product when <paramref name="productionRunProductId"/> is given, from the next
    /// packagings when <paramref name="useNextPackaging"/>, only the required ones when <paramref name="requiredOnly"/>,
    /// and with the grader's stock when <paramref name="loadStock"/> (otherwise Stock is 0).
    /// </summary>
    public async Task<IEnumerable<ProductionReplenishmentModel>> CalculateReplenishmentsAsync(
        ProductionRunModel productionRun, Guid? productionRunProductId, bool useNextPackaging, bool requiredOnly, bool loadStock)
    {
        var replenishments = new Dictionary<Guid, ProductionReplenishmentModel>();

        foreach (var productionRunProduct in productionRun.ActiveProductionRunProducts
                     .Where(p => productionRunProductId == null || p.Id == productionRunProductId))
        {
            var productPackaging = useNextPackaging ? productionRunProduct.NextProductPackaging : productionRunProduct.ProductPackaging;

            foreach (var packagingLine in productPackaging?.ProductPackagingLines ?? [])
            {
                if (packagingLine.Product?.Id is not Guid materialId)
                    continue;

                if (!replenishments.TryGetValue(materialId, out var replenishment))
                {
                    replenishment = new ProductionReplenishmentModel { Product = packagingLine.Product };
                    replenishments[materialId] = replenishment;
                }

                replenishment.IsRequired |= productionRunProduct.ProductionState?.Code == "inProgress";
                replenishment.Lines.Add(new ProductionReplenishmentLineModel
                {
                    Parent = replenishment,
                    ProductionRunProduct = productionRunProduct,
                    ProductPackaging = productPackaging,
                    Quantity = packagingLine.Quantity
                });
            }
        }

        var result = replenishments.Values.Where(r => !requiredOnly || r.IsRequired).ToList();

        if (loadStock && result.Count > 0 && productionRun.EggGrader?.Id is Guid eggGraderId)
        {
            var locations = await locationService.GetVirtualForEggGraderAsync(eggGraderId);
            var stockLevels = await inventoryService.GetStockLevelsAsync(new InventoryFilter
            {
                LocationIds = locations.Select(l => l.Id!.Value).ToList(),
                ProductIds = result.Select(r => r.Product.Id!.Value).ToList(),
                IncludeVirtual = true
            }, false, false);

            foreach (var replenishment in result)
            {
                replenishment.Stock = stockLevels.Where(s => s.ProductId == replenishment.Product.Id).Sum(s => s.Available);
            }
        }

        return result;
    }
}
