/*
 * One product and its quantity inside a product packaging.
 */
namespace Shared.Common.Entities;

public class ProductPackagingLine
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
}
