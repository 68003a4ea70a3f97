/*
 * A fresh-egg quantity with its product lines; Lines starts empty, never null.
 */
namespace Shared.Common.Entities;

public class BOM
{
    public Guid? Id { get; set; }
    public decimal FreshEggQuantity { get; set; }
    public List<BOMLine> Lines { get; set; } = [];
}
