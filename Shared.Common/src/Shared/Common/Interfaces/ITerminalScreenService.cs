/*
 * Lists terminal screens; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ITerminalScreenService
{
    Task<List<TerminalScreen>> GetAllAsync();
}
