using Shared.Common.Entities;

namespace Shared.Common.ValueObjects;

/// <summary>
/// A unit a document line can be entered in, with the factor that turns one of it into the
/// product's base unit.
/// </summary>
public class UomOption
{
    public UOM Uom { get; set; } = null!;

    public decimal ToBaseFactor { get; set; }
}
