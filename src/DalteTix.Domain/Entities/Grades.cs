/*
 * Recovery and final-grade records. A recovery stores the originally calculated grade next to the
 * recovery grade and the effective grade that replaces it. PartialRecovery covers one partial and
 * CourseRecovery covers a whole GroupSubject. FinalGrade stores the calculated and effective
 * grades for one student in one GroupSubject.
 */
namespace DalteTix.Domain.Entities;

public class PartialRecovery
{
    public Guid Id { get; set; }
    public Guid PartialId { get; set; }
    public Guid StudentId { get; set; }
    public decimal OriginalCalculatedGrade { get; set; }
    /// <summary>
    /// In the engine, a recovery of 8 over a calculated 4 makes the effective grade 8. The final
    /// grade then averages effective values, not calculated ones.
    /// </summary>
    public decimal RecoveryGrade { get; set; }
    public decimal EffectiveGrade { get; set; }
    public DateTime Date { get; set; }
    public Guid TeacherId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Observation { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CourseRecovery
{
    public Guid Id { get; set; }
    public Guid GroupSubjectId { get; set; }
    public Guid StudentId { get; set; }
    public decimal OriginalFinalGrade { get; set; }
    public decimal RecoveryGrade { get; set; }
    public decimal EffectiveGrade { get; set; }
    public DateTime Date { get; set; }
    public Guid TeacherId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Observation { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class FinalGrade
{
    public Guid Id { get; set; }
    public Guid GroupSubjectId { get; set; }
    public Guid StudentId { get; set; }
    public decimal CalculatedGrade { get; set; }
    public decimal EffectiveGrade { get; set; }
    public DateTime CalculatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
