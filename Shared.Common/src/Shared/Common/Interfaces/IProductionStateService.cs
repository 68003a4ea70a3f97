/*
 * Lists production states; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionStateService
{
    Task<List<ProductionState>> GetAllAsync();
}
