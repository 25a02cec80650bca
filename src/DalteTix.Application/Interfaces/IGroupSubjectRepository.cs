/*
 * Declares async access to group-subject links, found by cycle, by group, by id, or by the exact
 * cycle, group and subject triple.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IGroupSubjectRepository
{
    Task<IEnumerable<GroupSubject>> GetByCycleAsync(Guid cycleId);
    Task<IEnumerable<GroupSubject>> GetByGroupAsync(Guid groupId);
    Task<GroupSubject?> GetByIdAsync(Guid id);
    Task<GroupSubject?> GetByCycleGroupSubjectAsync(Guid cycleId, Guid groupId, Guid subjectId);
    Task CreateAsync(GroupSubject gs);
    Task UpdateAsync(GroupSubject gs);
    /// <summary>
    /// Deletion takes a deletedBy id alongside the target.
    /// </summary>
    Task DeleteAsync(Guid id, Guid deletedBy);
}
