namespace Shared.Common.ValueObjects;

/// <summary>
/// An egg producer as the lots record it: the producer code written on the lot.
/// </summary>
public class EggOrigin
{
    public string Code { get; set; } = string.Empty;
}
