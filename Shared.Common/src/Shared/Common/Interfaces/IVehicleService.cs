/*
 * Lists vehicles; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IVehicleService
{
    Task<List<Vehicle>> GetAllAsync();
}
