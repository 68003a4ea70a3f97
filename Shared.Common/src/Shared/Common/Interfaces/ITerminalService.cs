using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITerminalService
{
    Task<Terminal?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<Terminal>> GetAllAsync(string? searchQuery = null, object? filter = null, string[]? includes = null, bool track = true);

    /// <summary>Adds the terminal, or updates it when it already exists.</summary>
    Task SaveAsync(Terminal terminal);
}
