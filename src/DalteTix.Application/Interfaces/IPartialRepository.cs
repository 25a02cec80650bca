/*
 * Async access to partials under a group-subject, including fetching the active one, which may be
 * null.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IPartialRepository
{
    Task<IEnumerable<Partial>> GetByGroupSubjectAsync(Guid groupSubjectId);
    Task<Partial?> GetByIdAsync(Guid id);
    Task<Partial?> GetActiveByGroupSubjectAsync(Guid groupSubjectId);
    Task CreateAsync(Partial partial);
    Task UpdateAsync(Partial partial);
}
