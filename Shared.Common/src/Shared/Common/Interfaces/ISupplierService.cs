/*
 * Lists suppliers, optionally narrowed by a SupplierFilter and loaded with includes.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface ISupplierService
{
    Task<List<Supplier>> GetAllAsync(SupplierFilter? filter = null, string[]? includes = null);
}
