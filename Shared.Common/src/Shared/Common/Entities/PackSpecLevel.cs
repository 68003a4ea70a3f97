/*
 * One level of a PackSpec, holding the materials used at it.
 */
namespace Shared.Common.Entities;

public class PackSpecLevel
{
    public Guid? Id { get; set; }
    public List<PackSpecMaterial> PackSpecMaterials { get; set; } = [];
}
