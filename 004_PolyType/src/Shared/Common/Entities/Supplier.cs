namespace Shared.Common.Entities;

public class Supplier
{
    public Guid? Id { get; set; }
    public List<EggProducerSite> EggProducerSites { get; set; } = [];
    public List<SupplierProductType> SupplierProductTypes { get; set; } = [];
}
