namespace Shared.Wpf.ValueObjects;

/// <summary>
/// The default value means no operation.
/// </summary>
public enum PackagingConversionOperationCode
{
    None = 0,
    Pack = 1,
    Unpack = 2,
}
