/*
 * Stores partial and course recoveries and final grades through the grade repository, and writes
 * an audit entry for each recovery. Both Apply methods return a success flag with an error message
 * instead of throwing on invalid input. Each checks the reason and the 0–10 range, builds a record
 * whose effective grade equals the recovery grade, saves it and then logs the old and new values.
 * The signed-in user from the auth service is recorded as the teacher, so a user must be signed in
 * before these calls.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class RecoveryService
{
    private readonly IGradeRepository         _grades;
    private readonly IPartialRepository       _partials;
    private readonly IGroupSubjectRepository  _groupSubjects;
    private readonly IAuditRepository         _audit;
    private readonly AuthService              _auth;

    public RecoveryService(
        IGradeRepository grades,
        IPartialRepository partials,
        IGroupSubjectRepository groupSubjects,
        IAuditRepository audit,
        AuthService auth)
    {
        _grades        = grades;
        _partials      = partials;
        _groupSubjects = groupSubjects;
        _audit         = audit;
        _auth          = auth;
    }

    // ── Recuperaciones de parcial ──────────────────────────────

    public Task<PartialRecovery?> GetPartialRecoveryAsync(Guid partialId, Guid studentId)
        => _grades.GetPartialRecoveryAsync(partialId, studentId);

    // ── Calificación final ─────────────────────────────────────

    public Task<FinalGrade?> GetFinalGradeAsync(Guid groupSubjectId, Guid studentId)
        => _grades.GetFinalGradeAsync(groupSubjectId, studentId);

    public Task<CourseRecovery?> GetCourseRecoveryAsync(Guid groupSubjectId, Guid studentId)
        => _grades.GetCourseRecoveryAsync(groupSubjectId, studentId);

    // Returns (success, errorMessage)
    public async Task<(bool Success, string? Error)> ApplyPartialRecoveryAsync(
        Guid partialId,
        Guid studentId,
        decimal originalCalculated,
        decimal recoveryGrade,
        string razon,
        string? observacion = null)
    {
        // Validation runs before anything is stored. A blank or whitespace reason is rejected, and
        // so is a grade outside 0 to 10 inclusive, so 0 and 10 themselves pass.
        if (string.IsNullOrWhiteSpace(razon))
            return (false, "La razón de recuperación es obligatoria.");
        if (recoveryGrade < 0 || recoveryGrade > 10)
            return (false, "La calificación de recuperación debe estar entre 0 y 10.");

        // Date holds the local calendar day while CreatedAt is UTC. CurrentUser! throws
        // NullReferenceException here when no user is signed in, before anything is saved.
        var recovery = new PartialRecovery
        {
            Id                    = Guid.NewGuid(),
            PartialId             = partialId,
            StudentId             = studentId,
            OriginalCalculatedGrade = originalCalculated,
            RecoveryGrade         = recoveryGrade,
            EffectiveGrade        = recoveryGrade,
            Date                  = DateTime.Today,
            TeacherId             = _auth.CurrentUser!.Id,
            Reason                = razon,
            Observation           = observacion,
            CreatedAt             = DateTime.UtcNow,
        };

        // The recovery is saved before the audit entry, so the log's EntidadId points at the
        // stored row's Id.
        await _grades.CreatePartialRecoveryAsync(recovery);

        // Values are logged with four decimals, so 7.25 becomes 7.2500. When there is no user, the
        // name falls back to sistema.
        await _audit.CreateAsync(new AuditLog
        {
            Id               = Guid.NewGuid(),
            UserId           = _auth.CurrentUser?.Id,
            Username         = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora        = DateTime.UtcNow,
            Entidad          = "PartialRecoveries",
            EntidadId        = recovery.Id,
            Operacion        = "RecuperacionParcial",
            ValorAnterior    = originalCalculated.ToString("F4"),
            ValorNuevo       = recoveryGrade.ToString("F4"),
            Razon            = razon,
            Origen           = "UI"
        });

        return (true, null);
    }

    public async Task UpsertFinalGradeAsync(
        Guid groupSubjectId, Guid studentId, decimal calculated, decimal effective)
    {
        // Reusing the existing row's Id lets the repository update that row instead of adding a
        // second final grade for the same student and group subject. Both timestamps are reset to
        // now on every call.
        var existing = await _grades.GetFinalGradeAsync(groupSubjectId, studentId);
        var fg = new FinalGrade
        {
            Id                = existing?.Id ?? Guid.NewGuid(),
            GroupSubjectId    = groupSubjectId,
            StudentId         = studentId,
            CalculatedGrade   = calculated,
            EffectiveGrade    = effective,
            CalculatedAt      = DateTime.UtcNow,
            UpdatedAt         = DateTime.UtcNow
        };
        await _grades.UpsertFinalGradeAsync(fg);
    }

    public async Task<(bool Success, string? Error)> ApplyCourseRecoveryAsync(
        Guid groupSubjectId,
        Guid studentId,
        decimal originalFinal,
        decimal recoveryGrade,
        string razon,
        string? observacion = null)
    {
        // Uses the same checks and order as the partial recovery, with the course's original final
        // grade as the previous value in the audit entry.
        if (string.IsNullOrWhiteSpace(razon))
            return (false, "La razón de recuperación es obligatoria.");
        if (recoveryGrade < 0 || recoveryGrade > 10)
            return (false, "La calificación debe estar entre 0 y 10.");

        var recovery = new CourseRecovery
        {
            Id                  = Guid.NewGuid(),
            GroupSubjectId      = groupSubjectId,
            StudentId           = studentId,
            OriginalFinalGrade  = originalFinal,
            RecoveryGrade       = recoveryGrade,
            EffectiveGrade      = recoveryGrade,
            Date                = DateTime.Today,
            TeacherId           = _auth.CurrentUser!.Id,
            Reason              = razon,
            Observation         = observacion,
            CreatedAt           = DateTime.UtcNow,
        };

        await _grades.CreateCourseRecoveryAsync(recovery);

        await _audit.CreateAsync(new AuditLog
        {
            Id               = Guid.NewGuid(),
            UserId           = _auth.CurrentUser?.Id,
            Username         = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora        = DateTime.UtcNow,
            Entidad          = "CourseRecoveries",
            EntidadId        = recovery.Id,
            Operacion        = "RecuperacionCurso",
            ValorAnterior    = originalFinal.ToString("F4"),
            ValorNuevo       = recoveryGrade.ToString("F4"),
            Razon            = razon,
            Origen           = "UI"
        });

        return (true, null);
    }
}
