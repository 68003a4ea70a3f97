namespace Shared.Common.Common;

public static class UOMConverter
{
    /// <summary>
    /// Converts a quantity between two units of one category. A unit's factor is the number of reference units
    /// in one of it, so the result is quantity × fromFactor / toFactor. The target factor comes first, as the
    /// callers pass it. Example: 30 of a unit with factor 12 into a unit with factor 1 gives 360.
    /// </summary>
    public static decimal Convert(decimal quantity, decimal toFactor, decimal fromFactor, int? decimals = null)
    {
        decimal result = quantity * fromFactor / toFactor;
        return decimals == null ? result : Math.Round(result, decimals.Value);
    }
}
