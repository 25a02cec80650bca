/*
 * Stores school groups through Dapper with soft deletion. Rows are never removed: DeleteAsync sets
 * IsDeleted=1, and both reads filter IsDeleted=0, so deleted groups drop out of lookups. Each call
 * opens and disposes its own connection, and Guids travel as strings and timestamps as round-trip
 * text.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class GroupRepository : IGroupRepository
{
    private readonly DatabaseContext _db;

    public GroupRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<Group>> GetByCycleAsync(Guid cycleId)
    {
        using var conn = _db.CreateConnection();
        // Lists a cycle's live groups ordered by Nombre. An unknown cycle yields an empty sequence
        // rather than null.
        return await conn.QueryAsync<Group>(
            "SELECT * FROM Groups WHERE CicloEscolarId=@cycleId AND IsDeleted=0 ORDER BY Nombre",
            new { cycleId = cycleId.ToString() });
    }

    public async Task<Group?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Group>(
            "SELECT * FROM Groups WHERE Id=@id AND IsDeleted=0",
            new { id = id.ToString() });
    }

    public async Task CreateAsync(Group group)
    {
        using var conn = _db.CreateConnection();
        // IsDeleted is fixed to 0 in the SQL instead of being read from the entity, so every new
        // group starts live.
        await conn.ExecuteAsync(
            @"INSERT INTO Groups (Id, CicloEscolarId, Nombre, Grado, Turno, Semestre, Activo, Observaciones, CreatedAt, UpdatedAt, IsDeleted)
VALUES (@Id, @CicloEscolarId, @Nombre, @Grado, @Turno, @Semestre, @Activo, @Observaciones, @CreatedAt, @UpdatedAt, 0)",
            new { Id = group.Id.ToString(), CicloEscolarId = group.CicloEscolarId.ToString(), group.Nombre, group.Grado, group.Turno, group.Semestre, group.Activo, group.Observaciones,
                  CreatedAt = group.CreatedAt.ToString("O"), UpdatedAt = group.UpdatedAt.ToString("O") });
    }

    public async Task UpdateAsync(Group group)
    {
        using var conn = _db.CreateConnection();
        // CicloEscolarId and Semestre are not in the SET list, so an update cannot move a group to
        // another cycle or semester. No IsDeleted filter applies here, so an update on a
        // soft-deleted id still writes.
        await conn.ExecuteAsync(
            @"UPDATE Groups SET Nombre=@Nombre, Grado=@Grado, Turno=@Turno, Activo=@Activo,
Observaciones=@Observaciones, UpdatedAt=@UpdatedAt, UpdatedBy=@UpdatedBy WHERE Id=@Id",
            new { Id = group.Id.ToString(), group.Nombre, group.Grado, group.Turno, group.Activo, group.Observaciones,
                  UpdatedAt = group.UpdatedAt.ToString("O"), group.UpdatedBy });
    }

    public async Task DeleteAsync(Guid id, Guid deletedBy)
    {
        using var conn = _db.CreateConnection();
        // The deletion time comes from the server clock in UTC, not from the caller, while the
        // deleting user's id is stored as a Guid string.
        await conn.ExecuteAsync(
            "UPDATE Groups SET IsDeleted=1, DeletedAt=@now, DeletedBy=@by WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O"), by = deletedBy.ToString() });
    }
}
