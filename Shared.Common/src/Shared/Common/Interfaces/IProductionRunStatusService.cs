/*
 * Lists production run statuses; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionRunStatusService
{
    Task<List<ProductionRunStatus>> GetAllAsync();
}
