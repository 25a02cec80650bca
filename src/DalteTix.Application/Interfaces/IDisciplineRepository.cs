/*
 * Declares async storage for a catalog of discipline event types and for discipline events
 * recorded per student within a partial.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IDisciplineRepository
{
    Task<IEnumerable<DisciplineEventType>> GetEventTypesAsync();
    Task<DisciplineEventType?> GetEventTypeByIdAsync(Guid id);
    Task CreateEventTypeAsync(DisciplineEventType type);
    Task UpdateEventTypeAsync(DisciplineEventType type);

    Task<IEnumerable<DisciplineEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId);
    Task<IEnumerable<DisciplineEvent>> GetByPartialAsync(Guid partialId);
    /// <summary>
    /// Events can be created, listed and deleted, but this interface offers no way to update one.
    /// </summary>
    Task CreateEventAsync(DisciplineEvent ev);
    Task DeleteEventAsync(Guid id);
}
