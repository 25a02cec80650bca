/*
 * Async list, lookup, create, update and delete of subjects; delete also takes a deletedBy id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface ISubjectRepository
{
    Task<IEnumerable<Subject>> GetAllAsync();
    Task<Subject?> GetByIdAsync(Guid id);
    Task CreateAsync(Subject subject);
    Task UpdateAsync(Subject subject);
    Task DeleteAsync(Guid id, Guid deletedBy);
}
