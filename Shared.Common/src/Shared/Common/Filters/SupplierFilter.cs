/*
 * Criteria for listing suppliers by active flag, egg supply, egg producer sites and product types.
 */
namespace Shared.Common.Filters;

public class SupplierFilter
{
    public bool? IsActive { get; set; }
    public bool? SuppliesEggs { get; set; }
    public bool? HasEggProducerSites { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
}
