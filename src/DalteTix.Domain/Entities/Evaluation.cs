/*
 * Records read by the grade calculation. An EvaluationConfiguration, tied to one GroupSubject,
 * gives six rubric weights and the values used to convert raw data into grades. Each Partial is
 * referenced by sessions with attendance, activities with grades, participation and discipline
 * events, and internal and departmental exams with grades. Records link to each other by Guid ids,
 * not object references. Active and IsDeleted flags decide which rows count toward a grade.
 */
namespace DalteTix.Domain.Entities;

public class EvaluationConfiguration
{
    public Guid Id { get; set; }
    public Guid GroupSubjectId { get; set; }
    /// <summary>
    /// The six Peso values are fractions of the partial grade, and the tests use sets that sum to
    /// 1.0. A sum other than 1.0 produces a warning, not an error. A weight of zero disables that
    /// rubric.
    /// </summary>
    public decimal PesoAsistencia { get; set; }
    public decimal PesoActividades { get; set; }
    public decimal PesoParticipacion { get; set; }
    public decimal PesoDisciplina { get; set; }
    public decimal PesoExamenInterno { get; set; }
    public decimal PesoExamenDepartamental { get; set; }
    /// <summary>
    /// These are the points each AttendanceValue earns per session; they are averaged and scaled to
    /// 10. With these defaults, one each of Asistencia, Retardo, Justificada and Falta gives (1 +
    /// 0.5 + 1 + 0) / 4 × 10 = 6.25.
    /// </summary>
    public decimal ValorAsistencia { get; set; } = 1m;
    public decimal ValorRetardo { get; set; } = 0.5m;
    public decimal ValorJustificada { get; set; } = 1m;
    public decimal ValorFalta { get; set; } = 0m;
    /// <summary>
    /// Participation points are divided by this goal, scaled to 10 and capped at 10. For example, 5
    /// points against a goal of 10 give 5, and 5 points against a goal of 2 give 10.
    /// </summary>
    public decimal MetaParticipacion { get; set; } = 10m;
    /// <summary>
    /// Promedio averages each activity's score over its MaxScore. Ponderado weighs those same
    /// ratios by Activity.Weight.
    /// </summary>
    public ActivityWeightMode ModoActividades { get; set; } = ActivityWeightMode.Promedio;
    /// <summary>
    /// Defaults to 6.0 on the engine's 0–10 scale.
    /// </summary>
    public decimal UmbralAprobacion { get; set; } = 6.0m;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// A grading period of one GroupSubject. Sessions, activities, events and exams point back to it
/// through PartialId.
/// </summary>
public class Partial
{
    public Guid Id { get; set; }
    public Guid GroupSubjectId { get; set; }
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public PartialStatus Status { get; set; }
    public Guid? ConfigurationSnapshotId { get; set; }
    public DateTime? CalculatedAt { get; set; }
    public string? ClosedBy { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Carries both PartialId and GroupSubjectId, so a session can be filtered by either one without
/// going through Partial.
/// </summary>
public class ClassSession
{
    public Guid Id { get; set; }
    public Guid PartialId { get; set; }
    public Guid GroupSubjectId { get; set; }
    public DateTime Date { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AttendanceRecord
{
    public Guid Id { get; set; }
    public Guid ClassSessionId { get; set; }
    public Guid StudentId { get; set; }
    /// <summary>
    /// One mark per record. The engine converts it using the matching Valor field of the
    /// configuration.
    /// </summary>
    public AttendanceValue Valor { get; set; }
    public string? Observacion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class Activity
{
    public Guid Id { get; set; }
    public Guid PartialId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime? Date { get; set; }
    /// <summary>
    /// Scores are taken as a ratio of MaxScore and scaled to 10. For example, 8 of 10 counts as 8
    /// and 10 of 20 counts as 5, so their average is 6.5.
    /// </summary>
    public decimal MaxScore { get; set; }
    /// <summary>
    /// Used in Ponderado mode. Weights of 1 and 3 on the two ratios above give (8 × 1 + 5 × 3) / 4
    /// = 5.75.
    /// </summary>
    public decimal? Weight { get; set; }
    /// <summary>
    /// An activity counts only when Active is true and IsDeleted is false. An activity with no
    /// grade row is also left out instead of counting as zero.
    /// </summary>
    public bool Active { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class ActivityGrade
{
    public Guid Id { get; set; }
    public Guid ActivityId { get; set; }
    public Guid StudentId { get; set; }
    /// <summary>
    /// Nullable. The tests cover the case of a missing grade row, which drops the activity from the
    /// calculation.
    /// </summary>
    public decimal? Score { get; set; }
    public string? Observacion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class ParticipationEvent
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Guid PartialId { get; set; }
    public DateTime Date { get; set; }
    public string Concept { get; set; } = string.Empty;
    /// <summary>
    /// Points are summed across the partial, with IsDeleted events skipped, and then measured
    /// against MetaParticipacion.
    /// </summary>
    public decimal Points { get; set; }
    public string? Observation { get; set; }
    public Guid TeacherId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class DisciplineEventType
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Default penalty for this type of event. The discipline calculation reads
    /// DisciplineEvent.Penalty instead of this value.
    /// </summary>
    public decimal PenalidadPredeterminada { get; set; }
    public bool Active { get; set; }
    public bool IsSystemDefault { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class DisciplineEvent
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Guid PartialId { get; set; }
    public Guid DisciplineEventTypeId { get; set; }
    public DateTime Date { get; set; }
    public string Concept { get; set; } = string.Empty;
    /// <summary>
    /// Subtracted from 10 and floored at zero, with deleted events skipped. One penalty of 1.5
    /// gives 8.5, and two penalties of 7 give 0.
    /// </summary>
    public decimal Penalty { get; set; }
    public string? Observation { get; set; }
    public Guid TeacherId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class InternalExam
{
    public Guid Id { get; set; }
    public Guid PartialId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? Date { get; set; }
    /// <summary>
    /// A score is divided by MaxScore and scaled to 10, so 15 of 20 gives 7.5. An inactive exam, a
    /// missing grade or a null score gives 0.
    /// </summary>
    public decimal MaxScore { get; set; }
    public bool Active { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class DepartmentalExam
{
    public Guid Id { get; set; }
    public Guid PartialId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? Date { get; set; }
    /// <summary>
    /// Scaled the same way as InternalExam. When Active is false the result is 0, even for a full
    /// score.
    /// </summary>
    public decimal MaxScore { get; set; }
    public bool Active { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class InternalExamGrade
{
    public Guid Id { get; set; }
    public Guid InternalExamId { get; set; }
    public Guid StudentId { get; set; }
    public decimal? Score { get; set; }
    public string? Observacion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class DepartmentalExamGrade
{
    public Guid Id { get; set; }
    public Guid DepartmentalExamId { get; set; }
    public Guid StudentId { get; set; }
    public decimal? Score { get; set; }
    public string? Observacion { get; set; }
    public bool ImportedFromFile { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
