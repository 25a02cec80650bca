/*
 * Keeps a catalogue of discipline event types and the discipline events recorded against students
 * in each partial, with one Dapper connection per call. Types and events are both inserted with
 * IsDeleted set to 0. The list queries filter on that flag, but type lookup by id does not. Each
 * event stores its own Penalty beside the type id, so editing a type's PenalidadPredeterminada
 * afterwards leaves saved events unchanged. Guids are sent as strings and times as "O" round-trip
 * strings.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class DisciplineRepository : IDisciplineRepository
{
    private readonly DatabaseContext _db;
    public DisciplineRepository(DatabaseContext db) => _db = db;

    /// <summary>
    /// Returns undeleted types sorted by Nombre. Inactive types are included, because Active is not
    /// filtered.
    /// </summary>
    public async Task<IEnumerable<DisciplineEventType>> GetEventTypesAsync()
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<DisciplineEventType>(
            "SELECT * FROM DisciplineEventTypes WHERE IsDeleted=0 ORDER BY Nombre");
    }

    /// <summary>
    /// Returns null when no row matches. Flagged types are still returned.
    /// </summary>
    public async Task<DisciplineEventType?> GetEventTypeByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<DisciplineEventType>(
            "SELECT * FROM DisciplineEventTypes WHERE Id=@id", new { id = id.ToString() });
    }

    /// <summary>
    /// IsSystemDefault is written only here; UpdateEventTypeAsync never changes it.
    /// </summary>
    public async Task CreateEventTypeAsync(DisciplineEventType type)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO DisciplineEventTypes (Id, Nombre, PenalidadPredeterminada, Active, IsSystemDefault, CreatedAt, IsDeleted)
            VALUES (@Id, @Nombre, @PenalidadPredeterminada, @Active, @IsSystemDefault, @CreatedAt, 0)
            """, new { Id = type.Id.ToString(), type.Nombre, type.PenalidadPredeterminada, type.Active, type.IsSystemDefault, CreatedAt = type.CreatedAt.ToString("O") });
    }

    public async Task UpdateEventTypeAsync(DisciplineEventType type)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE DisciplineEventTypes SET Nombre=@Nombre, PenalidadPredeterminada=@Penalidad, Active=@Active WHERE Id=@Id",
            new { Id = type.Id.ToString(), type.Nombre, Penalidad = type.PenalidadPredeterminada, type.Active });
    }

    /// <summary>
    /// Returns the student's undeleted events in the partial, newest Date first.
    /// </summary>
    public async Task<IEnumerable<DisciplineEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<DisciplineEvent>(
            "SELECT * FROM DisciplineEvents WHERE StudentId=@sid AND PartialId=@pid AND IsDeleted=0 ORDER BY Date DESC",
            new { sid = studentId.ToString(), pid = partialId.ToString() });
    }

    /// <summary>
    /// Returns every student's undeleted events in the partial, newest first.
    /// </summary>
    public async Task<IEnumerable<DisciplineEvent>> GetByPartialAsync(Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<DisciplineEvent>(
            "SELECT * FROM DisciplineEvents WHERE PartialId=@pid AND IsDeleted=0 ORDER BY Date DESC",
            new { pid = partialId.ToString() });
    }

    public async Task CreateEventAsync(DisciplineEvent ev)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO DisciplineEvents (Id, StudentId, PartialId, DisciplineEventTypeId, Date, Concept, Penalty, Observation, TeacherId, CreatedAt, IsDeleted)
            VALUES (@Id, @StudentId, @PartialId, @TypeId, @Date, @Concept, @Penalty, @Observation, @TeacherId, @CreatedAt, 0)
            """, new { Id = ev.Id.ToString(), StudentId = ev.StudentId.ToString(), PartialId = ev.PartialId.ToString(), TypeId = ev.DisciplineEventTypeId.ToString(), Date = ev.Date.ToString("O"), ev.Concept, ev.Penalty, ev.Observation, TeacherId = ev.TeacherId.ToString(), CreatedAt = ev.CreatedAt.ToString("O") });
    }

    /// <summary>
    /// Soft delete that sets only the flag; no DeletedAt is written.
    /// </summary>
    public async Task DeleteEventAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE DisciplineEvents SET IsDeleted=1 WHERE Id=@id", new { id = id.ToString() });
    }
}
