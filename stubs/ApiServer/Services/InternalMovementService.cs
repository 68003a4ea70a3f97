// Stand-in for the backend server: the units an internal movement (MS) moves.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace ApiServer.Services;

/// <summary>
/// A unit (handling unit) in a location is offered as the document line that last put it there; an MS line points
/// back at that line (OriginDocumentLineId) and, when it comes without allocations, moves what those units hold in
/// the MS origin to the MS destination.
/// </summary>
public class InternalMovementService(StandInDbContext db)
{
    /// <summary>
    /// The lines that put the units now in the location there (with product, unit and those units), each with only
    /// the allocations of its units that are still there.
    /// </summary>
    public async Task<List<DocumentLine>> GetAvailableInLocationAsync(Guid locationId)
    {
        var unitIds = (await LevelsAsync(locationId)).Select(l => l.HandlingUnitId).OfType<Guid>().ToHashSet();
        var statusCodes = await db.Set<DocumentStatus>().ToDictionaryAsync(s => s.Id!.Value, s => s.Code);
        var documents = await db.Set<Document>()
            .WithIncludes(["DocumentLines.Product", "DocumentLines.UOM", "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit"])
            .ToListAsync();
        return documents
            .Where(d => d.DocumentStatusId is not Guid s || statusCodes.GetValueOrDefault(s) is not ("canceled" or "open" or "draft"))
            .OrderBy(d => d.Date)
            .SelectMany(d => d.DocumentLines.SelectMany(l => l.DocumentLineAllocations
                .Where(a => a.DestinationHandlingUnitId is Guid unit && unitIds.Contains(unit)
                    && (a.DestinationLocationId ?? d.DestinationLocationId) == locationId)
                .Select(a => (Line: l, Allocation: a))))
            .GroupBy(x => x.Allocation.DestinationHandlingUnitId)
            .Select(g => g.Last())
            .GroupBy(x => x.Line)
            .Select(g =>
            {
                g.Key.DocumentLineAllocations = g.Select(x => x.Allocation).ToList();
                return g.Key;
            })
            .ToList();
    }

    /// <summary>Gives the MS lines without allocations the stock of their origin lines' units in the document's origin.</summary>
    public async Task AllocateAsync(Document document)
    {
        var typeId = document.DocumentTypeId ?? document.DocumentType?.Id;
        var originId = document.OriginLocationId ?? document.OriginLocation?.Id;
        if (originId == null || !await db.Set<DocumentType>().AnyAsync(t => t.Id == typeId && t.Code == "MS"))
        {
            return;
        }
        var levels = await LevelsAsync(originId.Value);
        foreach (var line in document.DocumentLines.Where(l => l.OriginDocumentLineId != null && l.DocumentLineAllocations.Count == 0))
        {
            var unitIds = await db.Set<DocumentLineAllocation>()
                .Where(a => EF.Property<Guid?>(a, "DocumentLineId") == line.OriginDocumentLineId)
                .Select(a => a.DestinationHandlingUnitId).ToListAsync();
            line.DocumentLineAllocations = levels.Where(l => l.HandlingUnitId != null && unitIds.Contains(l.HandlingUnitId))
                .Select(l => InventoryService.Take(l, l.Quantity, document.DestinationLocationId ?? document.DestinationLocation?.Id, l.HandlingUnitId)).ToList();
        }
    }

    private Task<List<StockLevel>> LevelsAsync(Guid locationId)
    {
        return new InventoryService(db).FilteredLevelsAsync(new InventoryFilter { LocationIds = [locationId], IncludeVirtual = true, IncludeTransit = true });
    }
}
