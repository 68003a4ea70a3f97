/*
 * Only an id; Product links to it through PackagingMaterialTypeId.
 */
namespace Shared.Common.Entities;

public class PackagingMaterialType
{
    public Guid? Id { get; set; }
}
