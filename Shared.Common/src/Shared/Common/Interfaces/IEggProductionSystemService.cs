/*
 * Lists egg production systems; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IEggProductionSystemService
{
    Task<List<EggProductionSystem>> GetAllAsync();
}
