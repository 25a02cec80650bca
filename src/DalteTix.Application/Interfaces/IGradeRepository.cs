/*
 * Declares async storage for partial recoveries, final grades and course recoveries, each looked
 * up by its scope id together with a student id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IGradeRepository
{
    Task<PartialRecovery?> GetPartialRecoveryAsync(Guid partialId, Guid studentId);
    /// <summary>
    /// Recoveries are create-only here, while final grades are written through an upsert.
    /// </summary>
    Task CreatePartialRecoveryAsync(PartialRecovery recovery);

    Task<FinalGrade?> GetFinalGradeAsync(Guid groupSubjectId, Guid studentId);
    Task UpsertFinalGradeAsync(FinalGrade grade);

    Task<CourseRecovery?> GetCourseRecoveryAsync(Guid groupSubjectId, Guid studentId);
    Task CreateCourseRecoveryAsync(CourseRecovery recovery);
}
