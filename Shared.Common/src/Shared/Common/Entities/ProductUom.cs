/*
 * A unit attached to a product, with a decimal factor named ToBaseFactor.
 */
namespace Shared.Common.Entities;

public class ProductUom
{
    public Guid? Id { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal ToBaseFactor { get; set; }
}
