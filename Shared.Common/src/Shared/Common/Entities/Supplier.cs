/*
 * A supplier's name with its producer sites and product types, both lists starting empty.
 */
namespace Shared.Common.Entities;

public class Supplier
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<EggProducerSite> EggProducerSites { get; set; } = [];
    public List<SupplierProductType> SupplierProductTypes { get; set; } = [];
}
