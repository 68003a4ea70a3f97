/*
 * Reports packaging material stock for a quantity of a pack spec product at one location.
 */
using Shared.Common.Entities;
using Shared.Common.Models;

namespace Shared.Common.Interfaces;

public interface IPackagingMaterialService
{
    Task<List<PackagingMaterialStockModel>> GetPackagingMaterialStockAsync(PackSpecProduct packSpecProduct, decimal quantity, Guid locationId);
}
