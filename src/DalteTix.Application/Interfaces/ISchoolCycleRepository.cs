/*
 * Async access to school cycles, including the active cycle, which may be null; deletion takes a
 * deletedBy id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface ISchoolCycleRepository
{
    Task<IEnumerable<SchoolCycle>> GetAllAsync();
    Task<SchoolCycle?> GetByIdAsync(Guid id);
    Task<SchoolCycle?> GetActiveAsync();
    Task CreateAsync(SchoolCycle cycle);
    Task UpdateAsync(SchoolCycle cycle);
    Task DeleteAsync(Guid id, Guid deletedBy);
}
