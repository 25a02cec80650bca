/*
 * Async create, delete and query of participation events within a partial, filtered by student or
 * by partial alone.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IParticipationRepository
{
    Task<IEnumerable<ParticipationEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId);
    Task<IEnumerable<ParticipationEvent>> GetByPartialAsync(Guid partialId);
    Task CreateAsync(ParticipationEvent ev);
    Task DeleteAsync(Guid id);
}
