/*
 * Reads and writes school cycles, hiding soft-deleted rows from every query. Deletion only flags a
 * row, and the active cycle is whichever live row marked Activo has the latest start date.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class SchoolCycleRepository : ISchoolCycleRepository
{
    private readonly DatabaseContext _db;

    public SchoolCycleRepository(DatabaseContext db) { _db = db; }

    public async Task<IEnumerable<SchoolCycle>> GetAllAsync()
    {
        using var conn = _db.CreateConnection();
        // Lists the newest cycles first; start dates are stored as round-trip ISO text, so the
        // descending string order follows the calendar.
        return await conn.QueryAsync<SchoolCycle>(
            "SELECT * FROM SchoolCycles WHERE IsDeleted = 0 ORDER BY FechaInicio DESC");
    }

    public async Task<SchoolCycle?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<SchoolCycle>(
            "SELECT * FROM SchoolCycles WHERE Id = @id AND IsDeleted = 0", new { id = id.ToString() });
    }

    public async Task<SchoolCycle?> GetActiveAsync()
    {
        using var conn = _db.CreateConnection();
        // Nothing here stops several cycles from being Activo at once. When that happens, the one
        // with the latest FechaInicio is returned; when none is active, the result is null.
        return await conn.QueryFirstOrDefaultAsync<SchoolCycle>(
            "SELECT * FROM SchoolCycles WHERE Activo = 1 AND IsDeleted = 0 ORDER BY FechaInicio DESC LIMIT 1");
    }

    public async Task CreateAsync(SchoolCycle cycle)
    {
        using var conn = _db.CreateConnection();
        // PlantelId is optional and is stored as NULL when absent; new cycles always start with
        // IsDeleted set to 0.
        await conn.ExecuteAsync("""
            INSERT INTO SchoolCycles (Id, Nombre, FechaInicio, FechaFin, Activo, PlantelId, Observaciones, NumeroParciales, CreatedAt, UpdatedAt, IsDeleted)
            VALUES (@Id, @Nombre, @FechaInicio, @FechaFin, @Activo, @PlantelId, @Observaciones, @NumeroParciales, @CreatedAt, @UpdatedAt, 0)
            """, new {
                Id = cycle.Id.ToString(), cycle.Nombre,
                FechaInicio = cycle.FechaInicio.ToString("O"),
                FechaFin = cycle.FechaFin.ToString("O"),
                cycle.Activo, PlantelId = cycle.PlantelId?.ToString(),
                cycle.Observaciones, cycle.NumeroParciales,
                CreatedAt = cycle.CreatedAt.ToString("O"),
                UpdatedAt = cycle.UpdatedAt.ToString("O")
            });
    }

    public async Task UpdateAsync(SchoolCycle cycle)
    {
        using var conn = _db.CreateConnection();
        // PlantelId and CreatedAt are not in the SET list, so they keep their inserted values
        // across updates.
        await conn.ExecuteAsync("""
            UPDATE SchoolCycles SET Nombre=@Nombre, FechaInicio=@FechaInicio, FechaFin=@FechaFin,
            Activo=@Activo, Observaciones=@Observaciones, NumeroParciales=@NumeroParciales,
            UpdatedAt=@UpdatedAt, UpdatedBy=@UpdatedBy WHERE Id=@Id
            """, new {
                Id = cycle.Id.ToString(), cycle.Nombre,
                FechaInicio = cycle.FechaInicio.ToString("O"),
                FechaFin = cycle.FechaFin.ToString("O"),
                cycle.Activo, cycle.Observaciones, cycle.NumeroParciales,
                UpdatedAt = cycle.UpdatedAt.ToString("O"),
                cycle.UpdatedBy
            });
    }

    public async Task DeleteAsync(Guid id, Guid deletedBy)
    {
        using var conn = _db.CreateConnection();
        // Soft delete: the row stays in the table, stamped with the current UTC time and the
        // deleting user. The IsDeleted filters in the reads then skip it.
        await conn.ExecuteAsync(
            "UPDATE SchoolCycles SET IsDeleted=1, DeletedAt=@now, DeletedBy=@by WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O"), by = deletedBy.ToString() });
    }
}
