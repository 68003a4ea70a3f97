/*
 * Lists units of measure; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IUOMService
{
    Task<List<UOM>> GetAllAsync();
}
