/*
 * Lists handling unit types with optional includes and a tracking switch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IHandlingUnitTypeService
{
    Task<List<HandlingUnitType>> GetAllAsync(string[]? includes = null, bool track = true);
}
