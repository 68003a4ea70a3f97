/*
 * Allocates the next SSCC number for a GS1 prefix and extension digit, and the next LPN number for
 * a series, location and date.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ISequenceCounterService
{
    Task<long> AllocateNextSsccNumberAsync(string gs1Prefix, int extensionDigit);

    Task<long> AllocateNextLpnNumberAsync(Series series, Location location, DateTime date);
}
