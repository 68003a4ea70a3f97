// Stand-in for the backend server: numbering counters.
using ApiServer.Data;
using Shared.Common.Entities;

namespace ApiServer.Services;

/// <summary>Hands out 1, 2, 3 ... per key: SSCC serials per GS1 prefix and extension digit, LPN counters per series, location and day.</summary>
public class SequenceCounterService(StandInDbContext db)
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<long> AllocateNextSsccNumberAsync(string gs1Prefix, int extensionDigit)
    {
        return NextAsync($"sscc:{gs1Prefix}:{extensionDigit}");
    }

    public Task<long> AllocateNextLpnNumberAsync(Series series, Location location, DateTime date)
    {
        return NextAsync($"lpn:{series.Id}:{location.Id}:{date:yyyyMMdd}");
    }

    private async Task<long> NextAsync(string key)
    {
        await Gate.WaitAsync();
        try
        {
            var counter = await db.Set<SequenceCounter>().FindAsync(key) ?? db.Add(new SequenceCounter { Key = key }).Entity;
            counter.Value++;
            await db.SaveChangesAsync();
            return counter.Value;
        }
        finally
        {
            Gate.Release();
        }
    }
}
