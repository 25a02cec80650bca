/*
 * Computes a student's grade for one partial from six rubrics, each scored on a 0–10 scale, then
 * combines the rubrics by the configured weights. CalculatePartial calls each rubric calculator
 * and pairs each score with its weight through BuildBreakdown. It sums only the rubrics with a
 * positive weight. A supplied recovery overrides the effective grade while the calculated grade is
 * kept. ApplyRecovery makes the same override on an existing result, CalculateFinal averages the
 * partials' effective grades for the course, and Round rounds to one decimal with halves going up;
 * all methods are static and share no state.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Calculation;

/// <summary>
/// Motor de cálculo de calificaciones por parcial (RF-008 a RF-010).
/// </summary>
public static class GradeCalculationEngine
{
    // ── Asistencia (0-10) ──────────────────────────────────────────────────
    public static decimal CalculateAttendance(
        IEnumerable<AttendanceRecord> records,
        EvaluationConfiguration config)
    {
        // Every record adds ValorAsistencia to the maximum and its own value to the earned total,
        // so the result is the earned share of full attendance scaled to 10. Example: two
        // Asistencia and one Retardo, with ValorAsistencia 1 and ValorRetardo 0.5, give 2.5 / 3 ×
        // 10 ≈ 8.33.
        var recs = records.ToList();
        decimal maxAchievable = 0;
        decimal achieved      = 0;

        foreach (var r in recs)
        {
            decimal max      = config.ValorAsistencia;
            // An enum value outside the four known cases earns 0 but still adds to the maximum, so
            // it counts like an absence worth nothing.
            decimal earned   = r.Valor switch
            {
                AttendanceValue.Asistencia => config.ValorAsistencia,
                AttendanceValue.Retardo    => config.ValorRetardo,
                AttendanceValue.Justificada=> config.ValorJustificada,
                AttendanceValue.Falta      => config.ValorFalta,
                _                          => 0m
            };
            maxAchievable += max;
            achieved      += earned;
        }

        // With no records there is nothing to miss, so the rubric scores a full 10 instead of
        // dividing by zero.
        if (maxAchievable == 0) return 10.0m;
        return (achieved / maxAchievable) * 10m;
    }

    // ── Actividades (0-10) ────────────────────────────────────────────────
    public static decimal CalculateActivities(
        IEnumerable<Activity> activities,
        IEnumerable<ActivityGrade> grades,
        ActivityWeightMode mode)
    {
        // ToDictionary throws ArgumentException if two grades share an ActivityId.
        var gradeMap  = grades.ToDictionary(g => g.ActivityId);
        // Only active, non-deleted activities that have a grade with a score take part. Ungraded
        // activities are left out rather than counted as zero.
        var scored    = activities
            .Where(a => a.Active && !a.IsDeleted)
            .Select(a => (Activity: a, Grade: gradeMap.TryGetValue(a.Id, out var g) ? g : null))
            .Where(x => x.Grade?.Score.HasValue == true)
            .ToList();

        // No scored activity yields 0.
        if (!scored.Any()) return 0m;

        if (mode == ActivityWeightMode.Promedio)
        {
            // Promedio gives each activity equal weight: each score is scaled by its own MaxScore
            // to 0–10, and the scaled values are averaged. A MaxScore of zero makes the decimal
            // division throw DivideByZeroException.
            return scored.Average(x =>
                ((x.Grade!.Score!.Value / x.Activity.MaxScore) * 10m));
        }

        // Ponderado
        var totalWeight = scored.Sum(x => x.Activity.Weight ?? 0m);
        // Ponderado divides each weight by the total weight of the scored activities, so the
        // weights need not add up to any fixed value. A null weight counts as 0, and a zero total
        // yields 0.
        if (totalWeight == 0) return 0m;

        // Example: 8/10 with weight 2 and 15/20 with weight 1 give 8 × 2/3 + 7.5 × 1/3 ≈ 7.83.
        return scored.Sum(x =>
        {
            decimal score = (x.Grade!.Score!.Value / x.Activity.MaxScore) * 10m;
            decimal w     = (x.Activity.Weight ?? 0m) / totalWeight;
            return score * w;
        });
    }

    // ── Participación (0-10) ──────────────────────────────────────────────
    public static decimal CalculateParticipation(
        IEnumerable<ParticipationEvent> events,
        decimal meta)
    {
        // A goal of zero or less cannot be divided by, so participation scores a full 10.
        if (meta <= 0) return 10m;
        decimal sum = events.Where(e => !e.IsDeleted).Sum(e => e.Points);
        // Points are measured against the goal and clamped to 0–10. Example: 15 points against a
        // goal of 20 give 7.5, and 30 points give 10.
        decimal raw = (sum / meta) * 10m;
        return Math.Min(10m, Math.Max(0m, raw));
    }

    // ── Disciplina (0-10) ─────────────────────────────────────────────────
    public static decimal CalculateDiscipline(IEnumerable<DisciplineEvent> events)
    {
        // Each non-deleted event's penalty comes off a starting 10, and the result is floored at
        // 0. For example, penalties of 3 and 2.5 leave 4.5.
        decimal sum = events.Where(e => !e.IsDeleted).Sum(e => e.Penalty);
        return Math.Max(0m, 10m - sum);
    }

    // ── Examen interno (0-10) ──────────────────────────────────────────────
    public static decimal CalculateInternalExam(
        InternalExam? exam,
        InternalExamGrade? grade)
    {
        // A missing or inactive exam, a missing grade, a grade with no score and a MaxScore of
        // zero all yield 0. Otherwise the score is scaled to 10, so 42 out of 50 gives 8.4.
        if (exam == null || !exam.Active || grade == null || !grade.Score.HasValue)
            return 0m;
        if (exam.MaxScore == 0) return 0m;
        return (grade.Score.Value / exam.MaxScore) * 10m;
    }

    // ── Examen departamental (0-10) ───────────────────────────────────────
    public static decimal CalculateDepartmentalExam(
        DepartmentalExam? exam,
        DepartmentalExamGrade? grade)
    {
        // Follows the same rules as the internal exam: any missing piece or a zero MaxScore gives
        // 0, and otherwise the score is scaled to 10.
        if (exam == null || !exam.Active || grade == null || !grade.Score.HasValue)
            return 0m;
        if (exam.MaxScore == 0) return 0m;
        return (grade.Score.Value / exam.MaxScore) * 10m;
    }

    // ── Calificación de parcial ────────────────────────────────────────────
    // RN-006: sum of active weights must equal 100%; disabled rúbrica weight = 0.

    public static PartialGradeResult CalculatePartial(
        Guid studentId,
        Guid partialId,
        EvaluationConfiguration config,
        IEnumerable<AttendanceRecord> attendanceRecords,
        IEnumerable<Activity> activities,
        IEnumerable<ActivityGrade> activityGrades,
        IEnumerable<ParticipationEvent> participationEvents,
        IEnumerable<DisciplineEvent> disciplineEvents,
        InternalExam? internalExam,
        InternalExamGrade? internalExamGrade,
        DepartmentalExam? departmentalExam,
        DepartmentalExamGrade? departmentalExamGrade,
        PartialRecovery? recovery = null)
    {
        // Warnings are returned with the result instead of stopping the calculation.
        var warnings = new List<string>();

        // Validate weight sum (RN-006)
        decimal totalWeight = config.PesoAsistencia + config.PesoActividades
                            + config.PesoParticipacion + config.PesoDisciplina
                            + config.PesoExamenInterno + config.PesoExamenDepartamental;
        // Weights are fractions, so 100% means a sum of 1.0 within 0.0001. A mismatch only adds a
        // warning. The weighted sum below still uses the weights as given and is not rescaled, so
        // weights summing to 0.9 with all grades at 10 give 9.
        if (Math.Abs(totalWeight - 1.0m) > 0.0001m)
            warnings.Add($"Los pesos de las rúbricas suman {totalWeight:P0} en lugar de 100%. (RN-006)");

        decimal asistenciaGrade  = CalculateAttendance(attendanceRecords, config);
        decimal actividadesGrade = CalculateActivities(activities, activityGrades, config.ModoActividades);
        decimal partGrade        = CalculateParticipation(participationEvents, config.MetaParticipacion);
        decimal disciplinaGrade  = CalculateDiscipline(disciplineEvents);
        decimal internalGrade    = CalculateInternalExam(internalExam, internalExamGrade);
        decimal deptGrade        = CalculateDepartmentalExam(departmentalExam, departmentalExamGrade);

        var breakdown = new List<RubricBreakdown>
        {
            BuildBreakdown("Asistencia",           asistenciaGrade,  config.PesoAsistencia),
            BuildBreakdown("Actividades",          actividadesGrade, config.PesoActividades),
            BuildBreakdown("Participación",        partGrade,        config.PesoParticipacion),
            BuildBreakdown("Disciplina",           disciplinaGrade,  config.PesoDisciplina),
            BuildBreakdown("Examen Interno",       internalGrade,    config.PesoExamenInterno),
            BuildBreakdown("Examen Departamental", deptGrade,        config.PesoExamenDepartamental),
        };

        // Disabled rubrics already carry a WeightedGrade of 0, so this filter only makes the
        // exclusion explicit. Example: grades 8, 9, 10, 10, 7 and 6 with weights 0.1, 0.3, 0.1,
        // 0.1, 0.2 and 0.2 give 0.8 + 2.7 + 1 + 1 + 1.4 + 1.2 = 8.1.
        decimal calculated = breakdown
            .Where(b => b.Enabled)
            .Sum(b => b.WeightedGrade);

        decimal effective   = calculated;
        bool     hasRecovery= false;
        decimal? recGrade   = null;

        // A recovery replaces only EffectiveGrade. CalculatedGrade keeps the rubric result, so
        // both values stay visible.
        if (recovery != null)
        {
            hasRecovery = true;
            recGrade    = recovery.RecoveryGrade;
            // RN-007: recovery grade replaces the calculated one
            effective   = recovery.RecoveryGrade;
        }

        return new PartialGradeResult
        {
            StudentId         = studentId,
            PartialId         = partialId,
            CalculatedGrade   = calculated,
            EffectiveGrade    = effective,
            HasRecovery       = hasRecovery,
            RecoveryGrade     = recGrade,
            RubricBreakdown   = breakdown.ToArray(),
            Warnings          = warnings.ToArray()
        };
    }

    // Apply recovery grade (RN-007): replaces the calculated partial grade
    public static PartialGradeResult ApplyRecovery(
        PartialGradeResult original,
        decimal recoveryGrade)
    {
        // The with expression returns a new record that keeps the original's CalculatedGrade,
        // breakdown and warnings and changes only the recovery fields. The original is left
        // unchanged.
        return original with
        {
            EffectiveGrade = recoveryGrade,
            HasRecovery    = true,
            RecoveryGrade  = recoveryGrade
        };
    }

    // ── Calificación final del curso ──────────────────────────────────────
    // RN-012: simple average of EffectiveGrade of the given parciales.
    public static decimal CalculateFinal(IEnumerable<PartialGradeResult> partialResults)
    {
        // Every partial counts equally no matter what its rubrics are, and an empty list gives 0.
        // Example: effective grades 8.1, 6 and 9 average to 7.7.
        var list = partialResults.ToList();
        if (!list.Any()) return 0m;
        return list.Average(r => r.EffectiveGrade);
    }

    // ── Redondeo ──────────────────────────────────────────────────────────
    // RN-014: one decimal place, 5 or more rounds up, less than 5 rounds down.
    public static decimal Round(decimal value)
        => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    // ── Helpers ───────────────────────────────────────────────────────────
    private static RubricBreakdown BuildBreakdown(string name, decimal grade, decimal weight)
    {
        // A weight of zero or less marks the rubric disabled and forces its weighted grade to 0,
        // so a negative weight never subtracts from the partial grade.
        return new RubricBreakdown
        {
            Rubrica      = name,
            Grade        = grade,
            Weight       = weight,
            WeightedGrade= weight > 0 ? grade * weight : 0,
            Enabled      = weight > 0
        };
    }
}

/// <summary>
/// Holds the result for one partial. CalculatedGrade is the weighted rubric sum. EffectiveGrade is
/// the value that counts toward the final average, and it equals CalculatedGrade unless a recovery
/// replaced it. The arrays default to empty, so readers need no null check when they are not set.
/// </summary>
public record PartialGradeResult
{
    public Guid               StudentId       { get; init; }
    public Guid               PartialId       { get; init; }
    public decimal            CalculatedGrade { get; init; }
    public decimal            EffectiveGrade  { get; init; }
    public bool               HasRecovery     { get; init; }
    public decimal?           RecoveryGrade   { get; init; }
    public RubricBreakdown[]  RubricBreakdown { get; init; } = Array.Empty<RubricBreakdown>();
    public string[]           Warnings        { get; init; } = Array.Empty<string>();
}
