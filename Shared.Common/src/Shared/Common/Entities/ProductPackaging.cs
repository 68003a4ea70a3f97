/*
 * A packaging with its own GTIN, unit and quantity, and the product lines it contains.
 */
namespace Shared.Common.Entities;

public class ProductPackaging
{
    public Guid? Id { get; set; }
    public Guid? UOMId { get; set; }
    public string GTIN { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public List<ProductPackagingLine> ProductPackagingLines { get; set; } = [];
}
