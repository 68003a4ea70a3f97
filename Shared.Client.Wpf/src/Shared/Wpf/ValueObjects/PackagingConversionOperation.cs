namespace Shared.Wpf.ValueObjects;

/// <summary>
/// An operation offered by the packaging-conversion screen, with the name its list shows.
/// </summary>
public record PackagingConversionOperation(PackagingConversionOperationCode Code, string Name)
{
    public static IReadOnlyList<PackagingConversionOperation> All { get; } =
    [
        new(PackagingConversionOperationCode.Pack, "Embalar"),
        new(PackagingConversionOperationCode.Unpack, "Desembalar"),
    ];

    public override string ToString() => Name;
}
