/*
 * Finds a terminal template by id with optional includes, or lists templates.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITerminalTemplateService
{
    Task<TerminalTemplate?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<List<TerminalTemplate>> GetAllAsync();
}
