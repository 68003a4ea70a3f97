/*
 * Lists lot types with optional includes and a tracking switch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ILotTypeService
{
    Task<List<LotType>> GetAllAsync(string[]? includes = null, bool track = true);
}
