/*
 * Stores the subject catalog through Dapper with soft deletion. Reads filter IsDeleted=0,
 * DeleteAsync only flags the row with a UTC timestamp, and new rows start with IsDeleted fixed at
 * 0. Each call opens and disposes its own connection, and ids are sent as Guid strings and
 * timestamps as round-trip text.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class SubjectRepository : ISubjectRepository
{
    private readonly DatabaseContext _db;

    public SubjectRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<Subject>> GetAllAsync()
    {
        using var conn = _db.CreateConnection();
        // Lists live subjects by Nombre, including those whose Activa flag is off, because only
        // IsDeleted hides a row here.
        return await conn.QueryAsync<Subject>(
            "SELECT * FROM Subjects WHERE IsDeleted=0 ORDER BY Nombre");
    }

    public async Task<Subject?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Subject>(
            "SELECT * FROM Subjects WHERE Id=@id AND IsDeleted=0",
            new { id = id.ToString() });
    }

    public async Task CreateAsync(Subject subject)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync(
            @"INSERT INTO Subjects (Id, Nombre, Codigo, Descripcion, Activa, CreatedAt, UpdatedAt, IsDeleted)
VALUES (@Id, @Nombre, @Codigo, @Descripcion, @Activa, @CreatedAt, @UpdatedAt, 0)",
            new { Id = subject.Id.ToString(), subject.Nombre, subject.Codigo, subject.Descripcion, subject.Activa,
                  CreatedAt = subject.CreatedAt.ToString("O"), UpdatedAt = subject.UpdatedAt.ToString("O") });
    }

    public async Task UpdateAsync(Subject subject)
    {
        using var conn = _db.CreateConnection();
        // CreatedAt keeps its inserted value. UpdatedAt is taken from the entity as given, so the
        // stored time is whatever the caller set before this call.
        await conn.ExecuteAsync(
            "UPDATE Subjects SET Nombre=@Nombre, Codigo=@Codigo, Descripcion=@Descripcion, Activa=@Activa, UpdatedAt=@UpdatedAt WHERE Id=@Id",
            new { Id = subject.Id.ToString(), subject.Nombre, subject.Codigo, subject.Descripcion, subject.Activa,
                  UpdatedAt = subject.UpdatedAt.ToString("O") });
    }

    public async Task DeleteAsync(Guid id, Guid deletedBy)
    {
        using var conn = _db.CreateConnection();
        // After this flag is set, GetAllAsync and GetByIdAsync no longer return the subject, but
        // the row stays in the table.
        await conn.ExecuteAsync(
            "UPDATE Subjects SET IsDeleted=1, DeletedAt=@now WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O") });
    }
}
