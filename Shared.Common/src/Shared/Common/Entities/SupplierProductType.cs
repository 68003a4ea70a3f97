/*
 * Only an id; listed under a supplier's SupplierProductTypes.
 */
namespace Shared.Common.Entities;

public class SupplierProductType
{
    public Guid? Id { get; set; }
}
