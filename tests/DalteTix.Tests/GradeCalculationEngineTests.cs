/*
 * Unit tests for the grade engine: each rubric calculation, the weighted partial grade,
 * recoveries, final averaging and rounding, plus password hashing. Small helpers build
 * configurations, attendance marks and activity–grade pairs. Each test feeds in chosen numbers and
 * compares the result with a figure worked out by hand, and the comments here show that
 * arithmetic.
 */
using DalteTix.Application.Calculation;
using DalteTix.Application.Security;
using DalteTix.Domain.Entities;

namespace DalteTix.Tests;

public class GradeCalculationEngineTests
{
    /// <summary>
    /// Shared ids passed to CalculatePartial. No test checks them in the result.
    /// </summary>
    private static readonly Guid Student = Guid.NewGuid();
    private static readonly Guid Partial = Guid.NewGuid();

    /// <summary>
    /// The default weights 0.10, 0.30, 0.10, 0.10, 0.20 and 0.20 sum to 1.0, so a partial
    /// calculated with them raises no weight warning.
    /// </summary>
    private static EvaluationConfiguration Config(decimal asis = 0.10m, decimal act = 0.30m, decimal part = 0.10m,
        decimal disc = 0.10m, decimal intern = 0.20m, decimal dept = 0.20m) => new()
    {
        PesoAsistencia = asis, PesoActividades = act, PesoParticipacion = part,
        PesoDisciplina = disc, PesoExamenInterno = intern, PesoExamenDepartamental = dept
    };

    private static AttendanceRecord Att(AttendanceValue v) => new() { Valor = v };

    /// <summary>
    /// A null score produces no grade row, which is how an ungraded activity is modelled.
    /// </summary>
    private static (Activity, ActivityGrade?) Act(decimal max, decimal? score, decimal? weight = null,
        bool active = true, bool deleted = false)
    {
        var a = new Activity { Id = Guid.NewGuid(), MaxScore = max, Weight = weight, Active = active, IsDeleted = deleted };
        return (a, score is null ? null : new ActivityGrade { ActivityId = a.Id, Score = score });
    }

    /// <summary>
    /// Passes every activity but only the non-null grades, matching what the engine receives.
    /// </summary>
    private static decimal Activities(ActivityWeightMode mode, params (Activity A, ActivityGrade? G)[] items) =>
        GradeCalculationEngine.CalculateActivities(items.Select(i => i.A),
            items.Where(i => i.G != null).Select(i => i.G!), mode);

    [Fact]
    public void Attendance_values_are_weighed_against_the_configuration()
    {
        var records = new[] { Att(AttendanceValue.Asistencia), Att(AttendanceValue.Retardo),
                              Att(AttendanceValue.Justificada), Att(AttendanceValue.Falta) };

        // (1 + 0.5 + 1 + 0) / 4 sessions
        Assert.Equal(6.25m, GradeCalculationEngine.CalculateAttendance(records, new EvaluationConfiguration()));
        // With no attendance records, the rubric gives full marks of 10.
        Assert.Equal(10m, GradeCalculationEngine.CalculateAttendance([], new EvaluationConfiguration()));
    }

    [Fact]
    public void Activities_are_averaged_or_weighted_leaving_out_inactive_deleted_and_ungraded_ones()
    {
        var a = Act(10, 8, weight: 1);
        var b = Act(20, 10, weight: 3);
        var inactive = Act(10, 0, weight: 5, active: false);
        var deleted = Act(10, 0, weight: 5, deleted: true);
        var ungraded = Act(10, null, weight: 5);

        // Only a and b count. 8 of 10 scales to 8 and 10 of 20 scales to 5, so the average is 6.5.
        Assert.Equal(6.5m, Activities(ActivityWeightMode.Promedio, a, b, inactive, deleted, ungraded));
        // With weights 1 and 3: (8 × 1 + 5 × 3) / 4 = 5.75.
        Assert.Equal(5.75m, Activities(ActivityWeightMode.Ponderado, a, b, inactive, deleted, ungraded));
        // No activities at all, or only ungraded ones, give 0.
        Assert.Equal(0m, Activities(ActivityWeightMode.Promedio));
        Assert.Equal(0m, Activities(ActivityWeightMode.Promedio, ungraded));
    }

    [Fact]
    public void Participation_is_measured_against_its_goal_and_capped()
    {
        var events = new[] { new ParticipationEvent { Points = 3 }, new ParticipationEvent { Points = 2 },
                             new ParticipationEvent { Points = 50, IsDeleted = true } };

        // The deleted event worth 50 is ignored. 3 + 2 = 5 against a goal of 10 gives 5.
        Assert.Equal(5m, GradeCalculationEngine.CalculateParticipation(events, 10m));
        // 5 against a goal of 2 would be 25, which is capped at 10.
        Assert.Equal(10m, GradeCalculationEngine.CalculateParticipation(events, 2m));
        // No events with a goal of 0 still returns 10.
        Assert.Equal(10m, GradeCalculationEngine.CalculateParticipation([], 0m));
    }

    [Fact]
    public void Discipline_subtracts_penalties_from_ten_and_never_goes_below_zero()
    {
        var some = new[] { new DisciplineEvent { Penalty = 1.5m }, new DisciplineEvent { Penalty = 9m, IsDeleted = true } };
        var many = new[] { new DisciplineEvent { Penalty = 7m }, new DisciplineEvent { Penalty = 7m } };

        // 10 − 1.5 = 8.5; the deleted penalty of 9 is skipped.
        Assert.Equal(8.5m, GradeCalculationEngine.CalculateDiscipline(some));
        // 10 − 14 would be −4, which is floored at 0.
        Assert.Equal(0m, GradeCalculationEngine.CalculateDiscipline(many));
    }

    [Fact]
    public void Exams_scale_to_ten_and_an_inactive_exam_or_missing_score_counts_zero()
    {
        var exam = new InternalExam { Id = Guid.NewGuid(), MaxScore = 20, Active = true };
        var dept = new DepartmentalExam { Id = Guid.NewGuid(), MaxScore = 50, Active = false };

        // 15 of 20 scales to 7.5.
        Assert.Equal(7.5m, GradeCalculationEngine.CalculateInternalExam(exam, new InternalExamGrade { Score = 15 }));
        Assert.Equal(0m, GradeCalculationEngine.CalculateInternalExam(exam, new InternalExamGrade { Score = null }));
        Assert.Equal(0m, GradeCalculationEngine.CalculateInternalExam(exam, null));
        // The departmental exam is inactive, so even a full 50 of 50 gives 0.
        Assert.Equal(0m, GradeCalculationEngine.CalculateDepartmentalExam(dept, new DepartmentalExamGrade { Score = 50 }));
    }

    [Fact]
    public void Partial_grade_is_the_weighted_sum_of_enabled_rubrics()
    {
        var (act, grade) = Act(10, 5);
        var exam = new InternalExam { Id = Guid.NewGuid(), MaxScore = 10, Active = true };
        var dept = new DepartmentalExam { Id = Guid.NewGuid(), MaxScore = 10, Active = true };

        var result = GradeCalculationEngine.CalculatePartial(Student, Partial, Config(),
            [Att(AttendanceValue.Asistencia)], [act], [grade!],
            [new ParticipationEvent { Points = 10 }], [],
            exam, new InternalExamGrade { Score = 8 }, dept, new DepartmentalExamGrade { Score = 6 });

        // 10*0.1 + 5*0.3 + 10*0.1 + 10*0.1 + 8*0.2 + 6*0.2
        Assert.Equal(7.3m, result.CalculatedGrade);
        // Without a recovery, the effective grade equals the calculated grade.
        Assert.Equal(result.CalculatedGrade, result.EffectiveGrade);
        Assert.False(result.HasRecovery);
        Assert.Empty(result.Warnings);
        // One breakdown entry per rubric, six in total.
        Assert.Equal(6, result.RubricBreakdown.Length);
    }

    [Fact]
    public void A_rubric_with_weight_zero_is_disabled_and_weights_off_100_percent_warn()
    {
        // Only attendance is weighted, at 0.5. With no records it scores 10, so the grade is 10 ×
        // 0.5 = 5. The weights sum to 0.5, which produces exactly one warning.
        var result = GradeCalculationEngine.CalculatePartial(Student, Partial, Config(asis: 0.5m, act: 0, part: 0, disc: 0, intern: 0, dept: 0),
            [], [], [], [], [], null, null, null, null);

        Assert.Equal(5m, result.CalculatedGrade);
        Assert.False(result.RubricBreakdown.Single(b => b.Rubrica == "Actividades").Enabled);
        Assert.Contains("RN-006", Assert.Single(result.Warnings));
    }

    [Fact]
    public void A_recovery_replaces_the_effective_grade_and_the_final_averages_effective_grades()
    {
        // Discipline alone at weight 1 gives a calculated grade of 10 − 6 = 4. The recovery of 8
        // becomes the effective grade.
        var recovered = GradeCalculationEngine.CalculatePartial(Student, Partial, Config(asis: 0, act: 0, part: 0, disc: 1m, intern: 0, dept: 0),
            [], [], [], [], [new DisciplineEvent { Penalty = 6 }], null, null, null, null,
            new PartialRecovery { RecoveryGrade = 8m });
        // Attendance alone at weight 1, with no records, scores 10.
        var plain = GradeCalculationEngine.CalculatePartial(Student, Partial, Config(asis: 1m, act: 0, part: 0, disc: 0, intern: 0, dept: 0),
            [], [], [], [], [], null, null, null, null);

        Assert.Equal(4m, recovered.CalculatedGrade);
        Assert.Equal(8m, recovered.EffectiveGrade);
        Assert.True(recovered.HasRecovery);
        // The final grade averages effective grades: (8 + 10) / 2 = 9, not (4 + 10) / 2 = 7.
        Assert.Equal(9m, GradeCalculationEngine.CalculateFinal([recovered, plain]));
        // ApplyRecovery replaces the effective grade with the given value.
        Assert.Equal(7m, GradeCalculationEngine.ApplyRecovery(plain, 7m).EffectiveGrade);
        // An empty list of partials gives a final grade of 0.
        Assert.Equal(0m, GradeCalculationEngine.CalculateFinal([]));
    }

    [Fact]
    public void Round_keeps_one_decimal_and_five_rounds_up()
    {
        // A 5 in the second decimal rounds up, so 7.45 becomes 7.5 and 5.95 becomes 6.0, while
        // 7.44 stays 7.4.
        Assert.Equal(7.5m, GradeCalculationEngine.Round(7.45m));
        Assert.Equal(7.4m, GradeCalculationEngine.Round(7.44m));
        Assert.Equal(6.0m, GradeCalculationEngine.Round(5.95m));
    }
}

public class PasswordHasherTests
{
    [Fact]
    public void Only_the_right_password_verifies_against_a_well_formed_hash()
    {
        // The hash output is checked only through Verify, with the right password and a password
        // that differs by one character.
        var hash = PasswordHasher.Hash("secreto123");

        Assert.True(PasswordHasher.Verify("secreto123", hash));
        Assert.False(PasswordHasher.Verify("secreto124", hash));
        // Two malformed stored strings must make Verify return false rather than throw.
        Assert.False(PasswordHasher.Verify("secreto123", "no-es-un-hash"));
        Assert.False(PasswordHasher.Verify("secreto123", "%%%:%%%"));
    }
}
