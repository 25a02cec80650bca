/*
 * Appends audit logs and reads them by entity name plus id, or as a recent batch of 100 by
 * default.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IAuditRepository
{
    Task CreateAsync(AuditLog log);
    Task<IEnumerable<AuditLog>> GetByEntityAsync(string entidad, Guid entidadId);
    Task<IEnumerable<AuditLog>> GetRecentAsync(int count = 100);
}
