// Stand-in for the backend server: products.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace ApiServer.Services;

/// <summary>Products, searched by name or GTIN and ordered by name.</summary>
public class ProductService(StandInDbContext db, InventoryService inventory)
{
    public async Task<List<Product>> GetAllAsync(string? searchQuery, ProductFilter? filter, string[]? includes)
    {
        var query = db.Set<Product>().WithIncludes(includes);
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            var text = searchQuery.Trim().ToUpper();
            query = query.Where(p => p.Name.ToUpper().Contains(text) || p.GTIN.Contains(text));
        }
        if (filter?.Ids != null)
        {
            query = query.Where(p => filter.Ids.Contains(p.Id!.Value));
        }
        if (filter?.ProductTypeIds != null)
        {
            query = query.Where(p => p.ProductTypeId != null && filter.ProductTypeIds.Contains(p.ProductTypeId.Value));
        }
        if (filter?.EggGradeIds != null)
        {
            query = query.Where(p => p.EggGradeId != null && filter.EggGradeIds.Contains(p.EggGradeId.Value));
        }
        var products = await query.OrderBy(p => p.Name).ToListAsync();
        if (filter?.HasStock != null)
        {
            var stock = await inventory.GetCurrentStockForProductsAsync(new InventoryFilter());
            products = products.Where(p => stock.GetValueOrDefault(p.Id!.Value) > 0 == filter.HasStock).ToList();
        }
        return products;
    }

    /// <summary>Page <paramref name="page"/> (1-based; -1 or past the end means the last page) with the page used and the page count.</summary>
    public async Task<PaginatedResult<Product>> GetPaginatedAsync(int page, int pageSize, string? searchQuery, ProductFilter? filter, string[]? includes)
    {
        var all = await GetAllAsync(searchQuery, filter, includes);
        var totalPages = Math.Max(1, (all.Count + pageSize - 1) / pageSize);
        var current = page == -1 || page > totalPages ? totalPages : Math.Max(1, page);
        return new PaginatedResult<Product>
        {
            Items = all.Skip((current - 1) * pageSize).Take(pageSize).ToList(),
            CurrentPage = current,
            TotalPages = totalPages,
        };
    }

    /// <summary>Raw-egg products with a defect (dirty, cracked ...) of the production system.</summary>
    public Task<List<Product>> GetRawEggProductsWithDefectAsync(Guid eggProductionSystemId, string[]? includes)
    {
        return db.Set<Product>().WithIncludes(includes)
            .Where(p => p.ProductTypeId == ProductType.RawEggId && p.EggDefectId != null && p.EggProductionSystemId == eggProductionSystemId)
            .ToListAsync();
    }
}
