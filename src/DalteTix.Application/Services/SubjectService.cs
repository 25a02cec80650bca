/*
 * Maintains the catalog of subjects: creating, editing, toggling active state, and deleting
 * through the repository's delete call. Each write is followed by an audit entry under the current
 * user or "sistema". Create and update reject a missing name and report it through a result tuple
 * instead of throwing.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class SubjectService
{
    private readonly ISubjectRepository _subjects;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public SubjectService(ISubjectRepository subjects, IAuditRepository audit, AuthService auth)
    {
        _subjects = subjects;
        _audit = audit;
        _auth = auth;
    }

    public Task<IEnumerable<Subject>> GetAllAsync() => _subjects.GetAllAsync();
    public Task<Subject?> GetByIdAsync(Guid id) => _subjects.GetByIdAsync(id);

    public async Task<(bool ok, Subject? subject, string? error)> CreateAsync(string nombre, string? codigo = null, string? descripcion = null)
    {
        // Whitespace-only names count as missing.
        if (string.IsNullOrWhiteSpace(nombre))
            return (false, null, "El nombre de la materia es obligatorio.");

        var subject = new Subject
        {
            Id = Guid.NewGuid(),
            Nombre = nombre.Trim(),
            Codigo = string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim().ToUpperInvariant(),
            Descripcion = string.IsNullOrWhiteSpace(descripcion) ? null : descripcion.Trim(),
            Activa = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        await _subjects.CreateAsync(subject);
        // A null Codigo concatenates as empty, so the logged value reads " - Álgebra" for a
        // subject without a code.
        await Audit("Subjects", subject.Id, "Crear", null, subject.Codigo + " - " + subject.Nombre);
        return (true, subject, null);
    }

    public async Task<(bool ok, string? error)> UpdateAsync(Subject subject)
    {
        // Update re-checks only the name and, unlike CreateAsync, does not trim or uppercase any
        // field.
        if (string.IsNullOrWhiteSpace(subject.Nombre))
            return (false, "El nombre de la materia es obligatorio.");

        subject.UpdatedAt = DateTime.UtcNow;
        subject.UpdatedBy = _auth.CurrentUser?.Username;
        await _subjects.UpdateAsync(subject);
        await Audit("Subjects", subject.Id, "Actualizar", null, subject.Codigo + " - " + subject.Nombre);
        return (true, null);
    }

    public async Task ToggleStatusAsync(Subject subject)
    {
        // The flag is flipped on the caller's object, so the operation name below is chosen from
        // the new state: a subject that was inactive logs "Activar".
        subject.Activa = !subject.Activa;
        subject.UpdatedAt = DateTime.UtcNow;
        subject.UpdatedBy = _auth.CurrentUser?.Username;
        await _subjects.UpdateAsync(subject);
        await Audit("Subjects", subject.Id, subject.Activa ? "Activar" : "Desactivar", null, subject.Nombre);
    }

    // Eliminación lógica (nunca se borra físicamente)
    public async Task DeleteAsync(Guid id)
    {
        // Guid.Empty is passed as the deleting user when nobody is signed in.
        var userId = _auth.CurrentUser?.Id ?? Guid.Empty;
        await _subjects.DeleteAsync(id, userId);
        await Audit("Subjects", id, "Eliminar", null, id.ToString());
    }

    /// <summary>
    /// Uses a null UserId and "sistema" as the user name when no one is signed in.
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
