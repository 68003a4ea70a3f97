/*
 * Links a pack specification to a total quantity measured in the unit that TotalQuantityUOMId
 * names.
 */
namespace Shared.Common.Entities;

public class PackSpecProduct
{
    public Guid? Id { get; set; }
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
    public decimal TotalQuantity { get; set; }
    public Guid? TotalQuantityUOMId { get; set; }
    public UOM? TotalQuantityUOM { get; set; }
}
