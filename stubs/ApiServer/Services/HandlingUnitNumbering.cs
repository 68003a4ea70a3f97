// Stand-in for the backend server: numbers the new pallets of a document being saved.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Util;

namespace ApiServer.Services;

/// <summary>
/// Gives each new destination handling unit of a document that has no identifier yet its counter and identifier,
/// as DocumentUtil.TryCreateHandlingUnitAsync builds them: on an outgoing document an SSCC (extension digit 0, the
/// company's GS1 prefix, the serial, the check digit), else an LPN (series code, location code, date as yyMMdd,
/// counter as D4, counted per series, destination and day).
/// </summary>
public class HandlingUnitNumbering(StandInDbContext db)
{
    public async Task NumberNewAsync(Document document)
    {
        var counters = new SequenceCounterService(db);
        var typeId = document.DocumentTypeId ?? document.DocumentType?.Id;
        var outgoing = await db.Set<DocumentType>().AnyAsync(t => t.Id == typeId && t.OperationType == OperationType.Outgoing);
        foreach (var allocation in document.DocumentLines.SelectMany(l => l.DocumentLineAllocations))
        {
            if (allocation.DestinationHandlingUnit is not { Id: null, HandlingUnitIdentifier: "" } unit)
            {
                continue;
            }
            if (outgoing)
            {
                var prefix = (await db.Set<Company>().AsNoTracking().FirstAsync()).GS1Prefix;
                unit.Counter = (int)await counters.AllocateNextSsccNumberAsync(prefix, 0);
                var digits = $"0{prefix}{unit.Counter.ToString($"D{16 - prefix.Length}")}";
                (unit.HandlingUnitIdentifier, unit.HandlingUnitIdentifierScheme) = (digits + GtinUtil.CalculateCheckDigit(digits), HandlingUnitIdentifierScheme.Sscc);
            }
            else
            {
                var locationId = allocation.DestinationLocationId ?? allocation.DestinationLocation?.Id ?? document.DestinationLocationId;
                unit.Counter = (int)await counters.AllocateNextLpnNumberAsync(new Series { Id = unit.SeriesId }, new Location { Id = locationId }, unit.Date);
                unit.HandlingUnitIdentifier = unit.SeriesCode + unit.LocationCode + unit.Date.ToString("yyMMdd") + unit.Counter.ToString("D4");
                unit.HandlingUnitIdentifierScheme = HandlingUnitIdentifierScheme.Lpn;
            }
            unit.CreatedAt = DateTime.Now;
        }
    }
}
