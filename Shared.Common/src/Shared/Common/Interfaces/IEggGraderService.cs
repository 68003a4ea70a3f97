using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IEggGraderService
{
    Task<EggGrader?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<EggGrader>> GetAllAsync();

    /// <summary>Stores the grader with its equipments and their consumables.</summary>
    Task UpdateAsync(EggGrader eggGrader);
}
