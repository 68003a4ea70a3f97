/*
 * Criteria for listing or paging products by ids, product types, egg grades and stock.
 */
namespace Shared.Common.Filters;

public class ProductFilter
{
    public List<Guid>? Ids { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public List<Guid>? EggGradeIds { get; set; }
    public bool? HasStock { get; set; }
}
