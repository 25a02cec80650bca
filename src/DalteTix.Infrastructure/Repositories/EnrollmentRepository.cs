/*
 * Persists enrollment records with Dapper, and each method opens its own connection from the
 * shared DatabaseContext and disposes it when the call ends. Ids are sent as Guid strings, dates
 * as ISO 8601 round-trip ("O") text, and Status as its enum name. Reads and writes must agree on
 * these text forms for lookups and filters to match.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class EnrollmentRepository : IEnrollmentRepository
{
    private readonly DatabaseContext _db;

    public EnrollmentRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<Enrollment>> GetByGroupAsync(Guid groupId)
    {
        using var conn = _db.CreateConnection();
        // Returns enrollments newest first. StartDate is stored as round-trip text, so the text
        // ORDER BY follows date order only while all stored values carry the same offset suffix.
        // No match gives an empty sequence, not null.
        return await conn.QueryAsync<Enrollment>(
            "SELECT * FROM Enrollments WHERE GroupId=@groupId ORDER BY StartDate DESC",
            new { groupId = groupId.ToString() });
    }

    public async Task<IEnumerable<Enrollment>> GetByStudentAsync(Guid studentId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<Enrollment>(
            "SELECT * FROM Enrollments WHERE StudentId=@studentId ORDER BY StartDate DESC",
            new { studentId = studentId.ToString() });
    }

    public async Task<Enrollment?> GetActiveByStudentAndCycleAsync(Guid studentId, Guid cycleId)
    {
        using var conn = _db.CreateConnection();
        // Matches only the literal status text 'Activo' against the enum name that CreateAsync
        // writes. With no ORDER BY, one of several matching rows may be returned, and null comes
        // back when none match.
        return await conn.QueryFirstOrDefaultAsync<Enrollment>(
            "SELECT * FROM Enrollments WHERE StudentId=@studentId AND CycleId=@cycleId AND Status='Activo'",
            new { studentId = studentId.ToString(), cycleId = cycleId.ToString() });
    }

    public async Task CreateAsync(Enrollment enrollment)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync(
            @"INSERT INTO Enrollments (Id, StudentId, GroupId, CycleId, Status, StartDate, EndDate, Notes, CreatedAt, CreatedBy)
VALUES (@Id, @StudentId, @GroupId, @CycleId, @Status, @StartDate, @EndDate, @Notes, @CreatedAt, @CreatedBy)",
            new { Id = enrollment.Id.ToString(), StudentId = enrollment.StudentId.ToString(),
                  GroupId = enrollment.GroupId.ToString(), CycleId = enrollment.CycleId.ToString(),
                  Status = enrollment.Status.ToString(), StartDate = enrollment.StartDate.ToString("O"),
                  EndDate = enrollment.EndDate?.ToString("O"), enrollment.Notes,
                  CreatedAt = enrollment.CreatedAt.ToString("O"), enrollment.CreatedBy });
    }

    public async Task UpdateAsync(Enrollment enrollment)
    {
        using var conn = _db.CreateConnection();
        // Only Status, EndDate and Notes are rewritten, so the student, group, cycle, start date
        // and creation fields keep their inserted values. A null EndDate binds as NULL through ?.
        // and clears the column.
        await conn.ExecuteAsync(
            "UPDATE Enrollments SET Status=@Status, EndDate=@EndDate, Notes=@Notes WHERE Id=@Id",
            new { Id = enrollment.Id.ToString(), Status = enrollment.Status.ToString(),
                  EndDate = enrollment.EndDate?.ToString("O"), enrollment.Notes });
    }
}
