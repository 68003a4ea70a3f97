/*
 * Product lookups: find by id, list or page (page number and page size) by search text and
 * ProductFilter with optional includes, and list the raw egg products with a defect for one egg
 * production system.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace Shared.Common.Interfaces;

public interface IProductService
{
    Task<Product?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<Product>> GetAllAsync(string? searchQuery = null, ProductFilter? filter = null, string[]? includes = null);

    Task<PaginatedResult<Product>> GetPaginatedAsync(int page, int pageSize, string? searchQuery = null, ProductFilter? filter = null, string[]? includes = null);

    Task<List<Product>> GetRawEggProductsWithDefectAsync(Guid eggProductionSystemId, string[]? includes = null);
}
