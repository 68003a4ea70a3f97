using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITerminalStateService
{
    Task<List<TerminalState>> GetAllAsync();

    /// <summary>Adds the state, or updates it when it already exists.</summary>
    Task SaveAsync(TerminalState terminalState);
}
