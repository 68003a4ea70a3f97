/*
 * One egg size attached to a product through ProductEggSizeMappings.
 */
namespace Shared.Common.Entities;

public class ProductEggSizeMapping
{
    public Guid? Id { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
}
