/*
 * Lists product types with optional includes and a tracking switch.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductTypeService
{
    Task<List<ProductType>> GetAllAsync(string[]? includes = null, bool track = true);
}
