/*
 * A named packing specification for a handling unit type, made of a list of levels.
 */
namespace Shared.Common.Entities;

public class PackSpec
{
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
    public List<PackSpecLevel> PackSpecLevels { get; set; } = [];
}
