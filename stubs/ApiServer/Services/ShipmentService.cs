// Stand-in for the backend server: what finishing a shipment does to stock.
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace ApiServer.Services;

/// <summary>
/// A finished shipment (EX) takes its quantities out of the stock of its origin (that location, or the stock
/// locations under it when it is a building): each line sent without allocations gets them here, from the available
/// stock of its product, oldest entry first, up to the line's quantity in its product's main unit.
/// </summary>
public class ShipmentService(InventoryService inventory)
{
    public async Task AllocateAsync(Document document)
    {
        if (document.DocumentTypeId != DocumentType.EXId || document.DocumentStatusId != DocumentStatus.FinishedId
            || document.OriginLocationId is not Guid originId)
        {
            return;
        }
        foreach (var line in document.DocumentLines.Where(l => l.DocumentLineAllocations.Count == 0 && l.ProductId != null))
        {
            var levels = await inventory.FilteredLevelsAsync(new InventoryFilter { BuildingId = originId, ProductIds = [line.ProductId!.Value] });
            var left = line.UOMToMainDenominator > 0 ? line.Quantity * line.UOMToMainNumerator / line.UOMToMainDenominator : line.Quantity;
            foreach (var level in levels.Where(l => l.Available > 0).OrderBy(l => l.LastEnteredAt))
            {
                if (left <= 0)
                {
                    break;
                }
                var take = Math.Min(left, level.Available);
                line.DocumentLineAllocations.Add(InventoryService.Take(level, take));
                left -= take;
            }
        }
    }
}
