using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IEggGraderService
{
    Task<EggGrader?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<EggGrader>> GetAllAsync();
}
