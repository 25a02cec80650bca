/*
 * Async access to the evaluation configuration tied to a group-subject, found by that link or by
 * its own id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IEvaluationConfigRepository
{
    Task<EvaluationConfiguration?> GetByGroupSubjectAsync(Guid groupSubjectId);
    Task<EvaluationConfiguration?> GetByIdAsync(Guid id);
    Task CreateAsync(EvaluationConfiguration config);
    Task UpdateAsync(EvaluationConfiguration config);
}
