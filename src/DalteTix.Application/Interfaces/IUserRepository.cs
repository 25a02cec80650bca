/*
 * Async access to users by username or id, plus a check whether any user exists at all.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IUserRepository
{
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByIdAsync(Guid id);
    Task CreateAsync(User user);
    Task UpdateAsync(User user);
    Task<bool> ExistsAnyAsync();
}
