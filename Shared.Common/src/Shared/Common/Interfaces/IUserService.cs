/*
 * Finds a user by id, or lists users.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IUserService
{
    Task<User?> FindByIdAsync(Guid id);

    Task<List<User>> GetAllAsync();
}
