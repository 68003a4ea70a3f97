/*
 * Criteria for stock queries: locations, products, product types, building, handling unit and
 * defect flag, plus switches to include virtual and transit stock.
 */
namespace Shared.Common.Filters;

public class InventoryFilter
{
    public List<Guid>? LocationIds { get; set; }
    public List<Guid>? ProductIds { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public Guid? BuildingId { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public bool? HasDefect { get; set; }
    public bool IncludeVirtual { get; set; }
    public bool IncludeTransit { get; set; }
}
