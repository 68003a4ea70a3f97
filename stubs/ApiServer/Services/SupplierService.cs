// Stand-in for the backend server: suppliers.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace ApiServer.Services;

/// <summary>Suppliers; IsActive and SupplierProductType.ProductTypeId are shadow properties. A supplier supplies eggs when one of its product types is raw egg.</summary>
public class SupplierService(StandInDbContext db)
{
    public Task<List<Supplier>> GetAllAsync(SupplierFilter? filter, string[]? includes)
    {
        var query = db.Set<Supplier>().WithIncludes(includes);
        if (filter?.IsActive != null)
        {
            query = query.Where(s => EF.Property<bool>(s, "IsActive") == filter.IsActive);
        }
        if (filter?.SuppliesEggs != null)
        {
            query = query.Where(s => s.SupplierProductTypes.Any(t => EF.Property<Guid?>(t, "ProductTypeId") == ProductType.RawEggId) == filter.SuppliesEggs);
        }
        if (filter?.HasEggProducerSites != null)
        {
            query = query.Where(s => s.EggProducerSites.Any() == filter.HasEggProducerSites);
        }
        if (filter?.ProductTypeIds != null)
        {
            query = query.Where(s => s.SupplierProductTypes.Any(t => filter.ProductTypeIds.Contains(EF.Property<Guid?>(t, "ProductTypeId")!.Value)));
        }
        return query.ToListAsync();
    }
}
