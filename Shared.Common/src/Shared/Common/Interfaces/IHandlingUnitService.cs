/*
 * Finds handling units by a single id or by a list of ids, and saves one, returning its Guid.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IHandlingUnitService
{
    Task<HandlingUnit?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<HandlingUnit>> GetByIdsAsync(List<Guid> ids);

    Task<Guid> SaveAsync(HandlingUnit handlingUnit);
}
