/*
 * Creates and updates groups within a school cycle and passes reads straight to the group
 * repository. Every write is followed by an audit entry stamped with the AuthService current user,
 * or "sistema" when nobody is signed in.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class GroupService
{
    private readonly IGroupRepository _groups;
    private readonly IEnrollmentRepository _enrollments;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public GroupService(IGroupRepository groups, IEnrollmentRepository enrollments, IAuditRepository audit, AuthService auth)
    {
        _groups = groups;
        _enrollments = enrollments;
        _audit = audit;
        _auth = auth;
    }

    public Task<IEnumerable<Group>> GetByCycleAsync(Guid cycleId) => _groups.GetByCycleAsync(cycleId);
    public Task<Group?> GetByIdAsync(Guid id) => _groups.GetByIdAsync(id);

    /// <summary>
    /// New groups are always created active and tied to the given cycle; nombre and grado are
    /// stored as given, without trimming.
    /// </summary>
    public async Task<Group> CreateAsync(Guid cycleId, string nombre, string grado, string? turno = null)
    {
        var group = new Group
        {
            Id = Guid.NewGuid(),
            CicloEscolarId = cycleId,
            Nombre = nombre,
            Grado = grado,
            Turno = turno,
            Activo = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        await _groups.CreateAsync(group);
        await Audit("Groups", group.Id, "Crear", null, nombre);
        return group;
    }

    /// <summary>
    /// The caller's object is stamped in place before saving, so the caller sees the new UpdatedAt
    /// and UpdatedBy afterwards.
    /// </summary>
    public async Task UpdateAsync(Group group)
    {
        group.UpdatedAt = DateTime.UtcNow;
        group.UpdatedBy = _auth.CurrentUser?.Username;
        await _groups.UpdateAsync(group);
        // Only the group name is logged as the new value; no previous value is captured.
        await Audit("Groups", group.Id, "Actualizar", null, group.Nombre);
    }
    /// <summary>
    /// Builds the same audit entry shape as the other services, with "sistema" as the name when no
    /// user is signed in.
    /// </summary>
    private async Task Audit(string entidad, Guid entidadId, string operacion, string? anterior, string? nuevo)
    {
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = _auth.CurrentUser?.Id,
            Username = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora = DateTime.UtcNow, Entidad = entidad, EntidadId = entidadId,
            Operacion = operacion, ValorAnterior = anterior, ValorNuevo = nuevo, Origen = "UI"
        });
    }
}
