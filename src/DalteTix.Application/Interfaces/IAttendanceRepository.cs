/*
 * Declares async persistence for class sessions grouped under a partial and for attendance records
 * attached to each session.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IAttendanceRepository
{
    Task<IEnumerable<ClassSession>> GetSessionsByPartialAsync(Guid partialId);
    Task<ClassSession?> GetSessionByIdAsync(Guid sessionId);
    Task CreateSessionAsync(ClassSession session);
    Task UpdateSessionAsync(ClassSession session);
    Task<IEnumerable<AttendanceRecord>> GetRecordsBySessionAsync(Guid sessionId);
    Task<IEnumerable<AttendanceRecord>> GetRecordsByStudentAndPartialAsync(Guid studentId, Guid partialId);
    /// <summary>
    /// Records have no separate create or update method; a single upsert covers both cases.
    /// </summary>
    Task UpsertRecordAsync(AttendanceRecord record);
}
