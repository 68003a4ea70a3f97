/*
 * A material product with its unit and an optional separator product, each an id plus navigation.
 */
namespace Shared.Common.Entities;

public class PackSpecMaterial
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? SeparatorProductId { get; set; }
    public Product? SeparatorProduct { get; set; }
}
