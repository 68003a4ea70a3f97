// Stand-in for the backend server: plain reads of stored rows.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;

namespace ApiServer.Services;

/// <summary>Lists and finds rows of any entity with the include paths the client passes.</summary>
public class CatalogService(StandInDbContext db)
{
    public Task<List<T>> GetAllAsync<T>(string[]? includes = null) where T : class
    {
        return db.Set<T>().WithIncludes(includes).ToListAsync();
    }

    public Task<T?> FindByIdAsync<T>(Guid id, string[]? includes = null) where T : class
    {
        return db.Set<T>().WithIncludes(includes).FirstOrDefaultAsync(e => EF.Property<Guid?>(e, "Id") == id);
    }

    public Task<List<T>> GetByIdsAsync<T>(List<Guid> ids) where T : class
    {
        return db.Set<T>().AsNoTracking().Where(e => ids.Contains(EF.Property<Guid?>(e, "Id")!.Value)).ToListAsync();
    }

    public Task<T> FirstAsync<T>() where T : class
    {
        return db.Set<T>().AsNoTracking().FirstAsync();
    }
}
