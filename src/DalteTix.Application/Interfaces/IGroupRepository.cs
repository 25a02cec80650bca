/*
 * Async access to groups within a school cycle; deletion also takes a deletedBy id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IGroupRepository
{
    Task<IEnumerable<Group>> GetByCycleAsync(Guid cycleId);
    Task<Group?> GetByIdAsync(Guid id);
    Task CreateAsync(Group group);
    Task UpdateAsync(Group group);
    Task DeleteAsync(Guid id, Guid deletedBy);
}
