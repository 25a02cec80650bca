/*
 * Appends audit entries to AuditLogs and reads them back newest first, either for one entity or
 * across all entities.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class AuditRepository : IAuditRepository
{
    private readonly DatabaseContext _db;

    public AuditRepository(DatabaseContext db) { _db = db; }

    public async Task CreateAsync(AuditLog log)
    {
        using var conn = _db.CreateConnection();
        // Guids and the timestamp are written as text here. The null-conditional ToString turns a
        // missing UserId or EntidadId into NULL.
        await conn.ExecuteAsync(@"INSERT INTO AuditLogs (Id, UserId, Username, FechaHora, Entidad, EntidadId, Operacion, ValorAnterior, ValorNuevo, Razon, DeviceId, Origen)
VALUES (@Id, @UserId, @Username, @FechaHora, @Entidad, @EntidadId, @Operacion, @ValorAnterior, @ValorNuevo, @Razon, @DeviceId, @Origen)",
            new
            {
                Id = log.Id.ToString(), UserId = log.UserId?.ToString(), log.Username,
                FechaHora = log.FechaHora.ToString("O"), log.Entidad, EntidadId = log.EntidadId?.ToString(),
                log.Operacion, log.ValorAnterior, log.ValorNuevo, log.Razon, log.DeviceId, log.Origen
            });
    }

    public async Task<IEnumerable<AuditLog>> GetByEntityAsync(string entidad, Guid entidadId)
    {
        using var conn = _db.CreateConnection();
        // The id is converted with the same ToString form used on insert, because EntidadId is
        // compared as text. Newest-first order relies on the round-trip timestamps sorting
        // correctly as text.
        return await conn.QueryAsync<AuditLog>(
            "SELECT * FROM AuditLogs WHERE Entidad=@entidad AND EntidadId=@entidadId ORDER BY FechaHora DESC",
            new { entidad, entidadId = entidadId.ToString() });
    }

    public async Task<IEnumerable<AuditLog>> GetRecentAsync(int count = 100)
    {
        using var conn = _db.CreateConnection();
        // A negative count makes SQLite's LIMIT return every row.
        return await conn.QueryAsync<AuditLog>(
            "SELECT * FROM AuditLogs ORDER BY FechaHora DESC LIMIT @count", new { count });
    }
}
