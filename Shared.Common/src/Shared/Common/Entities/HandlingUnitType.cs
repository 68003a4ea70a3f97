/*
 * Handling unit type with code and name; PalletCode is a const Code value.
 */
namespace Shared.Common.Entities;

public class HandlingUnitType
{
    public const string PalletCode = "pallet";

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
