/*
 * Finds a series by id, or lists series with optional includes and a tracking switch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ISeriesService
{
    Task<Series?> FindByIdAsync(Guid id);

    Task<List<Series>> GetAllAsync(string[]? includes = null, bool track = true);
}
