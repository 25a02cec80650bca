/*
 * Stores the class sessions of a partial and each student's attendance record per session, using
 * one Dapper connection that is opened and disposed per call. Ids are sent as Guid strings and
 * times as "O" round-trip strings. Sessions are inserted with IsDeleted set to 0. Session listing
 * and the student join skip flagged sessions, but lookup by id and records-by-session do not.
 * Attendance is written by insert-or-update on the session and student pair, so recording it twice
 * replaces the earlier value.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class AttendanceRepository : IAttendanceRepository
{
    private readonly DatabaseContext _db;
    public AttendanceRepository(DatabaseContext db) => _db = db;

    /// <summary>
    /// Returns undeleted sessions in ascending Date order, where Date is compared as its stored "O"
    /// text.
    /// </summary>
    public async Task<IEnumerable<ClassSession>> GetSessionsByPartialAsync(Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<ClassSession>(
            "SELECT * FROM ClassSessions WHERE PartialId=@id AND IsDeleted=0 ORDER BY Date", new { id = partialId.ToString() });
    }

    /// <summary>
    /// Returns null when no row matches. Flagged sessions are still returned.
    /// </summary>
    public async Task<ClassSession?> GetSessionByIdAsync(Guid sessionId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<ClassSession>(
            "SELECT * FROM ClassSessions WHERE Id=@id", new { id = sessionId.ToString() });
    }

    /// <summary>
    /// Stores GroupSubjectId as well as PartialId, and sets IsDeleted to 0 on insert.
    /// </summary>
    public async Task CreateSessionAsync(ClassSession session)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO ClassSessions (Id, PartialId, GroupSubjectId, Date, Description, IsDeleted, CreatedAt)
            VALUES (@Id, @PartialId, @GroupSubjectId, @Date, @Description, 0, @CreatedAt)
            """, new { Id = session.Id.ToString(), PartialId = session.PartialId.ToString(), GroupSubjectId = session.GroupSubjectId.ToString(), Date = session.Date.ToString("O"), session.Description, CreatedAt = session.CreatedAt.ToString("O") });
    }

    /// <summary>
    /// Changes only Description; Date, PartialId and GroupSubjectId stay as they were created.
    /// </summary>
    public async Task UpdateSessionAsync(ClassSession session)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE ClassSessions SET Description=@Description WHERE Id=@Id",
            new { Id = session.Id.ToString(), session.Description });
    }

    /// <summary>
    /// Returns all records of the session in no set order, without checking whether the session is
    /// flagged deleted.
    /// </summary>
    public async Task<IEnumerable<AttendanceRecord>> GetRecordsBySessionAsync(Guid sessionId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<AttendanceRecord>(
            "SELECT * FROM AttendanceRecords WHERE ClassSessionId=@id", new { id = sessionId.ToString() });
    }

    /// <summary>
    /// The join keeps only the student's records from undeleted sessions of the partial.
    /// </summary>
    public async Task<IEnumerable<AttendanceRecord>> GetRecordsByStudentAndPartialAsync(Guid studentId, Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<AttendanceRecord>("""
            SELECT ar.* FROM AttendanceRecords ar
            INNER JOIN ClassSessions cs ON cs.Id = ar.ClassSessionId
            WHERE ar.StudentId=@studentId AND cs.PartialId=@partialId AND cs.IsDeleted=0
            """, new { studentId = studentId.ToString(), partialId = partialId.ToString() });
    }

    /// <summary>
    /// Valor is sent as its ToString text. When a row already exists for this session and student,
    /// it keeps its Id and CreatedAt and takes the new Valor, Observacion and UpdatedAt.
    /// </summary>
    public async Task UpsertRecordAsync(AttendanceRecord record)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO AttendanceRecords (Id, ClassSessionId, StudentId, Valor, Observacion, CreatedAt, UpdatedAt)
            VALUES (@Id, @ClassSessionId, @StudentId, @Valor, @Observacion, @CreatedAt, @UpdatedAt)
            ON CONFLICT(ClassSessionId, StudentId) DO UPDATE SET Valor=excluded.Valor, Observacion=excluded.Observacion, UpdatedAt=excluded.UpdatedAt
            """, new { Id = record.Id.ToString(), ClassSessionId = record.ClassSessionId.ToString(), StudentId = record.StudentId.ToString(), Valor = record.Valor.ToString(), record.Observacion, CreatedAt = record.CreatedAt.ToString("O"), UpdatedAt = record.UpdatedAt.ToString("O") });
    }
}
