// Stand-in for the backend server: locations.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace ApiServer.Services;

/// <summary>Locations; what a location can do is kept in the shadow properties HasStock, CanReceiveEggs, ProducesEggs, IsVirtual and EggGraderId.</summary>
public class LocationService(StandInDbContext db)
{
    public Task<List<Location>> GetAllAsync(string? searchQuery, LocationFilter? filter, string[]? includes)
    {
        var query = db.Set<Location>().WithIncludes(includes);
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            var text = searchQuery.Trim().ToUpper();
            query = query.Where(l => l.Code.ToUpper().Contains(text) || l.Name.ToUpper().Contains(text));
        }
        if (filter?.ParentId != null)
        {
            query = query.Where(l => l.ParentId == filter.ParentId);
        }
        if (filter?.HasStock != null)
        {
            query = query.Where(l => EF.Property<bool>(l, "HasStock") == filter.HasStock);
        }
        if (filter?.CanReceiveEggs != null)
        {
            query = query.Where(l => EF.Property<bool>(l, "CanReceiveEggs") == filter.CanReceiveEggs);
        }
        if (filter?.ProducesEggs != null)
        {
            query = query.Where(l => EF.Property<bool>(l, "ProducesEggs") == filter.ProducesEggs);
        }
        return query.ToListAsync();
    }

    public Task<List<Location>> GetVirtualForEggGraderAsync(Guid eggGraderId)
    {
        return db.Set<Location>().AsNoTracking()
            .Where(l => EF.Property<bool>(l, "IsVirtual") && EF.Property<Guid?>(l, "EggGraderId") == eggGraderId)
            .ToListAsync();
    }
}
