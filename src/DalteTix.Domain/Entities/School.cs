/*
 * School structure records. A cycle holds groups, students join groups through enrollments, and
 * GroupSubject ties a group and a subject to a teacher within a cycle, optionally naming an
 * evaluation configuration. All links are Guid ids. Student is the only type with a computed
 * property.
 */
namespace DalteTix.Domain.Entities;

public class SchoolCycle
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public bool Activo { get; set; }
    public Guid? PlantelId { get; set; }
    public string? Observaciones { get; set; }
    /// <summary>
    /// Number of partials in the cycle. The configuration page passes 3 when the entered text is
    /// not a positive integer.
    /// </summary>
    public int NumeroParciales { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

public class Group
{
    public Guid Id { get; set; }
    /// <summary>
    /// The cycle this group belongs to. The dialogs list groups by this cycle id and leave out the
    /// student's current group where relevant.
    /// </summary>
    public Guid CicloEscolarId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    public string? Turno { get; set; }
    public int? Semestre { get; set; }
    public bool Activo { get; set; }
    public string? Observaciones { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

public class Student
{
    public Guid Id { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string ApellidoPaterno { get; set; } = string.Empty;
    public string? ApellidoMaterno { get; set; }
    public string? CURP { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public string? Foto { get; set; }
    public string? Telefono { get; set; }
    public string? ContactoTutor { get; set; }
    public StudentStatus Estado { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Joins the three name parts with single spaces and trims only the ends. A null
    /// ApellidoMaterno leaves a trailing space, which Trim removes. An empty ApellidoPaterno leaves
    /// a double space in the middle.
    /// </summary>
    public string NombreCompleto => $"{Nombre} {ApellidoPaterno} {ApellidoMaterno}".Trim();
}

public class Enrollment
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Guid GroupId { get; set; }
    public Guid CycleId { get; set; }
    public EnrollmentStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class Subject
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Codigo { get; set; }
    public string? Descripcion { get; set; }
    public bool Activa { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

public class GroupSubject
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Guid SubjectId { get; set; }
    /// <summary>
    /// The assign-subject dialog fills this with the id of the signed-in user.
    /// </summary>
    public Guid TeacherId { get; set; }
    public Guid CycleId { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// Nullable, so a GroupSubject can exist without its own evaluation configuration.
    /// </summary>
    public Guid? EvaluationConfigId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
