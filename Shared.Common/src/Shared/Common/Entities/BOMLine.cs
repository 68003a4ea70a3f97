/*
 * One product and its quantity within a BOM's Lines list.
 */
namespace Shared.Common.Entities;

public class BOMLine
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal ProductQuantity { get; set; }
}
