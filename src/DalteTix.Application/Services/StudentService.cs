/*
 * Registers, updates, deletes and changes the status of students, writing an audit entry after
 * each change under the current user or "sistema". Creation checks that the matrícula is present
 * and unique before building the entity. Optional text fields that are blank are stored as null
 * rather than empty strings.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class StudentService
{
    private readonly IStudentRepository _students;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public StudentService(IStudentRepository students, IAuditRepository audit, AuthService auth)
    {
        _students = students;
        _audit = audit;
        _auth = auth;
    }

    public Task<IEnumerable<Student>> GetAllAsync() => _students.GetAllAsync();
    public Task<Student?> GetByIdAsync(Guid id) => _students.GetByIdAsync(id);
    public Task<Student?> GetByMatriculaAsync(string matricula) => _students.GetByMatriculaAsync(matricula);

    public async Task<(bool Success, Student? Student, string? Message)> CreateAsync(
        string matricula, string nombre, string apellidoPaterno,
        string? apellidoMaterno = null, string? curp = null, string? telefono = null, string? contactoTutor = null)
    {
        // A whitespace-only matrícula is rejected here, before the repository is asked about
        // uniqueness.
        if (string.IsNullOrWhiteSpace(matricula))
            return (false, null, "La matrícula es obligatoria.");

        // Uniqueness is checked on the trimmed value, the same value that gets stored, so " A01 "
        // collides with "A01"; the error message echoes the raw input.
        if (await _students.MatriculaExistsAsync(matricula.Trim()))
            return (false, null, $"La matrícula '{matricula}' ya existe.");

        var student = new Student
        {
            Id = Guid.NewGuid(),
            Matricula = matricula.Trim(),
            Nombre = nombre.Trim(),
            ApellidoPaterno = apellidoPaterno.Trim(),
            ApellidoMaterno = apellidoMaterno?.Trim(),
            CURP = string.IsNullOrWhiteSpace(curp) ? null : curp.Trim().ToUpperInvariant(),
            Telefono = string.IsNullOrWhiteSpace(telefono) ? null : telefono.Trim(),
            ContactoTutor = string.IsNullOrWhiteSpace(contactoTutor) ? null : contactoTutor.Trim(),
            Estado = StudentStatus.Activo,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        await _students.CreateAsync(student);
        // The audit text uses the untrimmed matrícula and nombre as passed in.
        await Audit("Students", student.Id, "Crear", null, $"{matricula} - {nombre}");
        return (true, student, null);
    }

    public async Task UpdateAsync(Student student)
    {
        student.UpdatedAt = DateTime.UtcNow;
        student.UpdatedBy = _auth.CurrentUser?.Username;
        await _students.UpdateAsync(student);
        await Audit("Students", student.Id, "Actualizar", null, student.Matricula);
    }

    // Eliminación lógica (nunca se borra físicamente) — RN-04
    public async Task DeleteAsync(Guid studentId)
    {
        // With no signed-in user, Guid.Empty is passed to the repository as the deleting user.
        var userId = _auth.CurrentUser?.Id ?? Guid.Empty;
        await _students.DeleteAsync(studentId, userId);
        await Audit("Students", studentId, "Eliminar", null, studentId.ToString());
    }

    public async Task ChangeStatusAsync(Student student, StudentStatus newStatus, string razon)
    {
        // The previous status is captured before it is overwritten so the audit can record both
        // sides. The operation name embeds the new status, and the new value appends the reason
        // after it.
        var anterior = student.Estado.ToString();
        student.Estado = newStatus;
        student.UpdatedAt = DateTime.UtcNow;
        student.UpdatedBy = _auth.CurrentUser?.Username;
        await _students.UpdateAsync(student);
        await Audit("Students", student.Id, $"CambioEstado→{newStatus}", anterior, $"{newStatus}: {razon}");
    }
    /// <summary>
    /// Falls back to a null UserId and "sistema" as Username when no user is signed in.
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
