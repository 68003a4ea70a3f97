/*
 * Lists drivers; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDriverService
{
    Task<List<Driver>> GetAllAsync();
}
