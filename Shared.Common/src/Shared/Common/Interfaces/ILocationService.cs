/*
 * Finds a location by id, lists locations by search text, filter and includes, and lists the
 * virtual locations of one egg grader.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface ILocationService
{
    Task<Location?> FindByIdAsync(Guid id);

    Task<List<Location>> GetAllAsync(string? searchQuery = null, LocationFilter? filter = null, string[]? includes = null);

    Task<List<Location>> GetVirtualForEggGraderAsync(Guid eggGraderId);
}
