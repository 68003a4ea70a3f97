/*
 * Lists customers, optionally narrowed by a CustomerFilter.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;

namespace Shared.Common.Interfaces;

public interface ICustomerService
{
    Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null);
}
