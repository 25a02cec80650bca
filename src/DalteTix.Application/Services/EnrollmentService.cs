/*
 * Enrolls students into groups within a school cycle and moves them between groups. Both
 * operations start from the student's active enrollment for that cycle, as returned by the
 * repository. A new enrollment is refused when one already exists. A group change closes the
 * current record with status CambioGrupo and an end date, then creates a new active one, so the
 * earlier group stays on record. Each write is audited under the AuthService current user, or
 * under "sistema" when nobody is signed in.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class EnrollmentService
{
    private readonly IEnrollmentRepository _enrollments;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public EnrollmentService(IEnrollmentRepository enrollments, IAuditRepository audit, AuthService auth)
    {
        _enrollments = enrollments;
        _audit = audit;
        _auth = auth;
    }

    public Task<IEnumerable<Enrollment>> GetByGroupAsync(Guid groupId) => _enrollments.GetByGroupAsync(groupId);
    public Task<IEnumerable<Enrollment>> GetByStudentAsync(Guid studentId) => _enrollments.GetByStudentAsync(studentId);

    public async Task<(bool ok, Enrollment? enrollment, string? error)> EnrollAsync(Guid studentId, Guid groupId, Guid cycleId)
    {
        var existing = await _enrollments.GetActiveByStudentAndCycleAsync(studentId, cycleId);
        // The same-group case is checked first only to give the more specific message; both cases
        // refuse the enrollment.
        if (existing is not null && existing.GroupId == groupId)
            return (false, null, "El alumno ya está inscrito en este grupo.");
        if (existing is not null)
            return (false, null, "El alumno ya tiene una inscripción activa en este ciclo. Use 'Cambio de grupo'.");

        // StartDate is the local calendar date from DateTime.Today while CreatedAt is UTC;
        // CreatedBy is null when nobody is signed in.
        var enrollment = new Enrollment
        {
            Id = Guid.NewGuid(),
            StudentId = studentId,
            GroupId = groupId,
            CycleId = cycleId,
            Status = EnrollmentStatus.Activo,
            StartDate = DateTime.Today,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = _auth.CurrentUser?.Username
        };
        await _enrollments.CreateAsync(enrollment);
        // The audit holds no previous value; the new value names the target group id.
        await Audit("Enrollments", enrollment.Id, "Inscribir", null, $"Alumno→Grupo {groupId}");
        return (true, enrollment, null);
    }

    public async Task<(bool ok, string? error)> ChangeGroupAsync(Guid studentId, Guid cycleId, Guid newGroupId, string notes)
    {
        // Group changes need an existing active enrollment, the mirror image of EnrollAsync, which
        // needs none.
        var existing = await _enrollments.GetActiveByStudentAndCycleAsync(studentId, cycleId);
        if (existing is null)
            return (false, "No existe inscripción activa para este alumno en el ciclo.");

        // Cerrar inscripción actual
        existing.Status = EnrollmentStatus.CambioGrupo;
        // The old record gets the notes with a "Cambio de grupo: " prefix, while the new record
        // below stores them unprefixed.
        existing.EndDate = DateTime.Today;
        existing.Notes = "Cambio de grupo: " + notes;
        // The old record is saved as closed before the new one is created.
        await _enrollments.UpdateAsync(existing);

        // Crear nueva inscripción en el nuevo grupo
        var newEnrollment = new Enrollment
        {
            Id = Guid.NewGuid(),
            StudentId = studentId,
            GroupId = newGroupId,
            CycleId = cycleId,
            Status = EnrollmentStatus.Activo,
            StartDate = DateTime.Today,
            Notes = notes,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = _auth.CurrentUser?.Username
        };
        await _enrollments.CreateAsync(newEnrollment);

        // The audit is keyed on the new enrollment's id, with the old group id as previous value
        // and the new group id as new value.
        await Audit("Enrollments", newEnrollment.Id, "CambioDeGrupo", existing.GroupId.ToString(), newGroupId.ToString());
        return (true, null);
    }
    /// <summary>
    /// With no signed-in user, UserId is null and Username falls back to "sistema".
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
