/*
 * Declares async lookups of enrollments by group, by student, or a student's active one within a
 * cycle, plus create and update.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IEnrollmentRepository
{
    Task<IEnumerable<Enrollment>> GetByGroupAsync(Guid groupId);
    Task<IEnumerable<Enrollment>> GetByStudentAsync(Guid studentId);
    Task<Enrollment?> GetActiveByStudentAndCycleAsync(Guid studentId, Guid cycleId);
    Task CreateAsync(Enrollment enrollment);
    Task UpdateAsync(Enrollment enrollment);
}
