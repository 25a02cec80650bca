/*
 * Records participation events, each carrying Points for a student in a partial, and reads them
 * back newest first. Each call opens and disposes its own Dapper connection. Rows are inserted
 * with IsDeleted set to 0, and deleting only sets that flag, so both read queries filter deleted
 * rows out.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class ParticipationRepository : IParticipationRepository
{
    private readonly DatabaseContext _db;
    public ParticipationRepository(DatabaseContext db) => _db = db;

    /// <summary>
    /// Returns one student's undeleted events in the partial, ordered by Date descending.
    /// </summary>
    public async Task<IEnumerable<ParticipationEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<ParticipationEvent>(
            "SELECT * FROM ParticipationEvents WHERE StudentId=@sid AND PartialId=@pid AND IsDeleted=0 ORDER BY Date DESC",
            new { sid = studentId.ToString(), pid = partialId.ToString() });
    }

    /// <summary>
    /// Returns the undeleted events of all students in the partial, newest first.
    /// </summary>
    public async Task<IEnumerable<ParticipationEvent>> GetByPartialAsync(Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<ParticipationEvent>(
            "SELECT * FROM ParticipationEvents WHERE PartialId=@pid AND IsDeleted=0 ORDER BY Date DESC",
            new { pid = partialId.ToString() });
    }

    /// <summary>
    /// Guids and Date are bound as strings; IsDeleted starts at 0.
    /// </summary>
    public async Task CreateAsync(ParticipationEvent ev)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO ParticipationEvents (Id, StudentId, PartialId, Date, Concept, Points, Observation, TeacherId, CreatedAt, IsDeleted)
            VALUES (@Id, @StudentId, @PartialId, @Date, @Concept, @Points, @Observation, @TeacherId, @CreatedAt, 0)
            """, new { Id = ev.Id.ToString(), StudentId = ev.StudentId.ToString(), PartialId = ev.PartialId.ToString(), Date = ev.Date.ToString("O"), ev.Concept, ev.Points, ev.Observation, TeacherId = ev.TeacherId.ToString(), CreatedAt = ev.CreatedAt.ToString("O") });
    }

    /// <summary>
    /// Soft delete: the row stays in the table, and only the IsDeleted filter hides it.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE ParticipationEvents SET IsDeleted=1 WHERE Id=@id", new { id = id.ToString() });
    }
}
