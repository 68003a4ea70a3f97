/*
 * Lists employees; GetAllAsync takes no filter or options.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IEmployeeService
{
    Task<List<Employee>> GetAllAsync();
}
