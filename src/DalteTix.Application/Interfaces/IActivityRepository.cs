/*
 * Declares async storage for activities listed by partial and for their grades, which are read by
 * activity or by student and partial.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IActivityRepository
{
    Task<IEnumerable<Activity>> GetByPartialAsync(Guid partialId);
    Task<Activity?> GetByIdAsync(Guid id);
    Task CreateAsync(Activity activity);
    Task UpdateAsync(Activity activity);
    Task DeleteAsync(Guid id);

    Task<IEnumerable<ActivityGrade>> GetGradesByActivityAsync(Guid activityId);
    Task<IEnumerable<ActivityGrade>> GetGradesByStudentAndPartialAsync(Guid studentId, Guid partialId);
    /// <summary>
    /// Grades have no separate create or update; one upsert serves both first entry and later
    /// correction.
    /// </summary>
    Task UpsertGradeAsync(ActivityGrade grade);
}
