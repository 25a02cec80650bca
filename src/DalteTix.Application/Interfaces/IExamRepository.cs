/*
 * Declares async storage for internal and departmental exams, each fetched by partial, and for
 * per-student grades keyed by exam id and student id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IExamRepository
{
    Task<InternalExam?> GetInternalExamByPartialAsync(Guid partialId);
    Task CreateInternalExamAsync(InternalExam exam);
    Task UpdateInternalExamAsync(InternalExam exam);

    Task<InternalExamGrade?> GetInternalGradeAsync(Guid examId, Guid studentId);
    /// <summary>
    /// Grades are written only through upsert, so the caller need not check whether one already
    /// exists.
    /// </summary>
    Task UpsertInternalGradeAsync(InternalExamGrade grade);

    Task<DepartmentalExam?> GetDepartmentalExamByPartialAsync(Guid partialId);
    Task CreateDepartmentalExamAsync(DepartmentalExam exam);
    Task UpdateDepartmentalExamAsync(DepartmentalExam exam);

    Task<DepartmentalExamGrade?> GetDepartmentalGradeAsync(Guid examId, Guid studentId);
    Task UpsertDepartmentalGradeAsync(DepartmentalExamGrade grade);
    /// <summary>
    /// Only departmental grades can be listed for a whole exam; internal grades are read one
    /// student at a time.
    /// </summary>
    Task<IEnumerable<DepartmentalExamGrade>> GetDepartmentalGradesByExamAsync(Guid examId);
}
