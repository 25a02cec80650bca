/*
 * Application services that record a school cycle's grading work: group-subject assignments, their
 * evaluation weights, grading periods ("partials") that open and close, and the attendance,
 * activities, participation, discipline and exam grades held in each period. Each class is a thin
 * layer over repository interfaces; creation methods assign a fresh Guid and UTC timestamps before
 * handing the entity to its repository. Creating a group-subject also creates its default weight
 * configuration and links the two. Sessions and activities are refused once their partial is
 * closed. Some operations write an audit entry tagged with the current user, or "sistema" when
 * nobody is signed in.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class GroupSubjectService
{
    private readonly IGroupSubjectRepository _repo;
    private readonly IEvaluationConfigRepository _configs;
    private readonly IAuditRepository _audit;
    /// <summary>
    /// Used only to read the signed-in user for the audit entries.
    /// </summary>
    private readonly AuthService _auth;

    public GroupSubjectService(IGroupSubjectRepository repo, IEvaluationConfigRepository configs,
        IAuditRepository audit, AuthService auth)
    { _repo = repo; _configs = configs; _audit = audit; _auth = auth; }

    public Task<IEnumerable<GroupSubject>> GetByCycleAsync(Guid cycleId) => _repo.GetByCycleAsync(cycleId);
    public Task<IEnumerable<GroupSubject>> GetByGroupAsync(Guid groupId) => _repo.GetByGroupAsync(groupId);
    public Task<GroupSubject?> GetByIdAsync(Guid id)                     => _repo.GetByIdAsync(id);

    /// <summary>
    /// Returns a tuple instead of throwing. Success carries the stored GroupSubject and a null
    /// message. A duplicate carries a null value and the error text.
    /// </summary>
    public async Task<(bool Success, GroupSubject? Value, string? ErrorMessage)> CreateAsync(
        Guid cycleId, Guid groupId, Guid subjectId, Guid teacherId)
    {
        var existing = await _repo.GetByCycleGroupSubjectAsync(cycleId, groupId, subjectId);
        // Only a live assignment for the same cycle, group and subject blocks creation. A null
        // result or a soft-deleted match (IsDeleted true) falls through, so a new row with a new
        // Id is created beside the deleted one.
        if (existing is { IsDeleted: false })
            return (false, null, "Ya existe una asignación para este ciclo, grupo y materia. (RN-004)");

        var gs = new GroupSubject
        {
            Id = Guid.NewGuid(), GroupId = groupId, SubjectId = subjectId,
            TeacherId = teacherId, CycleId = cycleId, Active = true,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        // The assignment is stored before its configuration because the configuration needs gs.Id
        // as its GroupSubjectId.
        await _repo.CreateAsync(gs);

        // Crear configuración de evaluación por defecto (RN-006)
        var defaultConfig = new EvaluationConfiguration
        {
            Id = Guid.NewGuid(), GroupSubjectId = gs.Id,
            PesoAsistencia = 0.10m, PesoActividades = 0.30m, PesoParticipacion = 0.10m,
            PesoDisciplina = 0.10m, PesoExamenInterno = 0.20m, PesoExamenDepartamental = 0.20m,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        // The six default weights add up to exactly 1.00 (0.10 + 0.30 + 0.10 + 0.10 + 0.20 +
        // 0.20), so they pass the sum check in EvaluationConfigService.UpdateAsync unchanged.
        await _configs.CreateAsync(defaultConfig);
        // Closes the two-way link: the assignment is saved a second time, now holding the
        // configuration Id that only exists after the configuration is created.
        gs.EvaluationConfigId = defaultConfig.Id;
        await _repo.UpdateAsync(gs);

        // The previous value is null because this is a creation. The new value records the three
        // keys that define the assignment.
        await Audit("GroupSubjects", gs.Id, "Crear", null, $"Ciclo={cycleId},Grupo={groupId},Materia={subjectId}");
        return (true, gs, null);
    }

    /// <summary>
    /// Builds one audit row per call. UserId is null and Username falls back to "sistema" when no
    /// user is signed in. Origen is fixed to "UI".
    /// </summary>
    private async Task Audit(string entidad, Guid entidadId, string operacion, string? anterior, string? nuevo) =>
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = _auth.CurrentUser?.Id,
            Username = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora = DateTime.UtcNow, Entidad = entidad, EntidadId = entidadId,
            Operacion = operacion, ValorAnterior = anterior, ValorNuevo = nuevo, Origen = "UI"
        });
}

public class EvaluationConfigService
{
    private readonly IEvaluationConfigRepository _configs;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public EvaluationConfigService(IEvaluationConfigRepository configs, IAuditRepository audit, AuthService auth)
    { _configs = configs; _audit = audit; _auth = auth; }

    public Task<EvaluationConfiguration?> GetByGroupSubjectAsync(Guid groupSubjectId) =>
        _configs.GetByGroupSubjectAsync(groupSubjectId);

    /// <summary>
    /// Validates the weights before saving. On failure nothing is persisted or audited, and the
    /// message reports the current sum as a whole percentage.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> UpdateAsync(EvaluationConfiguration config)
    {
        var suma = config.PesoAsistencia + config.PesoActividades + config.PesoParticipacion +
                   config.PesoDisciplina + config.PesoExamenInterno + config.PesoExamenDepartamental;
        // The tolerance absorbs decimal rounding. For example, weights summing to 0.95 differ by
        // 0.05 and are rejected, while a sum of 1.00005 is accepted.
        if (Math.Abs(suma - 1.0m) > 0.0001m)
            return (false, $"Los pesos deben sumar 100%. Suma actual: {suma:P0}. (RN-006)");

        config.UpdatedAt = DateTime.UtcNow;
        // Set to null when no user is signed in, unlike the audit row, which falls back to
        // "sistema".
        config.UpdatedBy = _auth.CurrentUser?.Username;
        await _configs.UpdateAsync(config);

        // Only the attendance and activities weights are written to the audit text. The other four
        // weights are saved but not recorded in the log.
        await Audit("EvaluationConfigurations", config.Id, "ActualizarPesos", null,
            $"Asistencia={config.PesoAsistencia:P0}, Actividades={config.PesoActividades:P0}");
        return (true, null);
    }

    private async Task Audit(string entidad, Guid entidadId, string operacion, string? anterior, string? nuevo) =>
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = _auth.CurrentUser?.Id,
            Username = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora = DateTime.UtcNow, Entidad = entidad, EntidadId = entidadId,
            Operacion = operacion, ValorAnterior = anterior, ValorNuevo = nuevo, Origen = "UI"
        });
}

public class PartialService
{
    private readonly IPartialRepository _partials;
    private readonly IEvaluationConfigRepository _configs;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public PartialService(IPartialRepository partials, IEvaluationConfigRepository configs, IAuditRepository audit, AuthService auth)
    { _partials = partials; _configs = configs; _audit = audit; _auth = auth; }

    public Task<IEnumerable<Partial>> GetByGroupSubjectAsync(Guid groupSubjectId) =>
        _partials.GetByGroupSubjectAsync(groupSubjectId);
    public Task<Partial?> GetByIdAsync(Guid id)   => _partials.GetByIdAsync(id);
    public Task<Partial?> GetActiveAsync(Guid groupSubjectId) => _partials.GetActiveByGroupSubjectAsync(groupSubjectId);

    /// <summary>
    /// No validation is done on number, name or date range. Every new partial starts Open and is
    /// returned after it is stored.
    /// </summary>
    public async Task<Partial> CreateAsync(Guid groupSubjectId, int number, string name,
        DateTime start, DateTime end)
    {
        var partial = new Partial
        {
            Id = Guid.NewGuid(), GroupSubjectId = groupSubjectId, Number = number,
            Name = name, StartDate = start, EndDate = end, Status = PartialStatus.Open,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _partials.CreateAsync(partial);
        return partial;
    }

    /// <summary>
    /// Refuses a missing partial and a partial that is already closed. Otherwise it stamps who
    /// closed it and when, and stores the given configuration snapshot Id on the partial.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> CloseAsync(Guid partialId, Guid configSnapshotId)
    {
        var partial = await _partials.GetByIdAsync(partialId);
        if (partial is null) return (false, "Parcial no encontrado.");
        // Checked before any field is changed, so a repeated close leaves the first closer, close
        // time and snapshot intact.
        if (partial.Status == PartialStatus.Closed) return (false, "El parcial ya está cerrado.");

        partial.Status = PartialStatus.Closed;
        partial.ClosedBy = _auth.CurrentUser?.Username;
        partial.ClosedAt = DateTime.UtcNow;
        partial.ConfigurationSnapshotId = configSnapshotId;
        partial.UpdatedAt = DateTime.UtcNow;
        await _partials.UpdateAsync(partial);

        // A close carries no reason, so Razon is null in the audit row.
        await Audit("Partials", partial.Id, "Cerrar", "Abierto", "Cerrado", null);
        return (true, null);
    }

    /// <summary>
    /// A reason is required and is stored only in the audit row, not on the partial.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> ReopenAsync(Guid partialId, string razon)
    {
        if (string.IsNullOrWhiteSpace(razon))
            return (false, "La razón de reapertura es obligatoria.");
        var partial = await _partials.GetByIdAsync(partialId);
        if (partial is null) return (false, "Parcial no encontrado.");
        if (partial.Status == PartialStatus.Open) return (false, "El parcial ya está abierto.");

        // Only Status and UpdatedAt change. ClosedBy, ClosedAt and ConfigurationSnapshotId keep
        // the values written by CloseAsync.
        partial.Status = PartialStatus.Open;
        partial.UpdatedAt = DateTime.UtcNow;
        await _partials.UpdateAsync(partial);

        await Audit("Partials", partial.Id, "Reabrir", "Cerrado", "Abierto", razon);
        return (true, null);
    }

    /// <summary>
    /// Same as the other services' audit helpers, with an added Razon column that carries the
    /// reopen reason.
    /// </summary>
    private async Task Audit(string entidad, Guid entidadId, string operacion,
        string? anterior, string? nuevo, string? razon) =>
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = _auth.CurrentUser?.Id,
            Username = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora = DateTime.UtcNow, Entidad = entidad, EntidadId = entidadId,
            Operacion = operacion, ValorAnterior = anterior, ValorNuevo = nuevo,
            Razon = razon, Origen = "UI"
        });
}

public class AttendanceService
{
    private readonly IAttendanceRepository _repo;
    private readonly IPartialRepository _partials;

    public AttendanceService(IAttendanceRepository repo, IPartialRepository partials) { _repo = repo; _partials = partials; }

    public Task<IEnumerable<ClassSession>> GetSessionsAsync(Guid partialId) =>
        _repo.GetSessionsByPartialAsync(partialId);
    public Task<IEnumerable<AttendanceRecord>> GetRecordsBySessionAsync(Guid sessionId) =>
        _repo.GetRecordsBySessionAsync(sessionId);
    public Task<IEnumerable<AttendanceRecord>> GetRecordsByStudentAndPartialAsync(Guid studentId, Guid partialId) =>
        _repo.GetRecordsByStudentAndPartialAsync(studentId, partialId);

    /// <summary>
    /// Adding a session requires that its partial is not closed.
    /// </summary>
    public async Task<(bool Success, ClassSession? Value, string? ErrorMessage)> CreateSessionAsync(
        Guid partialId, Guid groupSubjectId, DateTime date, string? description = null)
    {
        var partial = await _partials.GetByIdAsync(partialId);
        // When the partial is not found, the null-conditional gives null, which is not Closed. The
        // session is then still created.
        if (partial?.Status == PartialStatus.Closed)
            return (false, null, "No se puede agregar sesión a un parcial cerrado.");

        var session = new ClassSession
        {
            Id = Guid.NewGuid(), PartialId = partialId, GroupSubjectId = groupSubjectId,
            Date = date, Description = description, CreatedAt = DateTime.UtcNow
        };
        await _repo.CreateSessionAsync(session);
        return (true, session, null);
    }

    /// <summary>
    /// Only the session's existence is checked here. The partial's status is not consulted.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> RecordAttendanceAsync(
        Guid sessionId, Guid studentId, AttendanceValue valor, string? observacion = null)
    {
        var session = await _repo.GetSessionByIdAsync(sessionId);
        if (session is null) return (false, "Sesión no encontrada.");

        // A new Id is generated on every call. Whether an existing row for the same session and
        // student is replaced is left to UpsertRecordAsync.
        var record = new AttendanceRecord
        {
            Id = Guid.NewGuid(), ClassSessionId = sessionId, StudentId = studentId,
            Valor = valor, Observacion = observacion, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _repo.UpsertRecordAsync(record);
        return (true, null);
    }
}

public class ActivityService
{
    private readonly IActivityRepository _repo;
    private readonly IPartialRepository _partials;

    public ActivityService(IActivityRepository repo, IPartialRepository partials) { _repo = repo; _partials = partials; }

    public Task<IEnumerable<Activity>> GetByPartialAsync(Guid partialId) => _repo.GetByPartialAsync(partialId);
    public Task<IEnumerable<ActivityGrade>> GetGradesByStudentAndPartialAsync(Guid studentId, Guid partialId) =>
        _repo.GetGradesByStudentAndPartialAsync(studentId, partialId);

    /// <summary>
    /// Follows the same closed-partial rule as CreateSessionAsync, so a missing partial also lets
    /// the activity be created. MaxScore defaults to 10 and Weight stays null unless it is given.
    /// </summary>
    public async Task<(bool Success, Activity? Activity, string? Error)> CreateAsync(
        Guid partialId, string name, decimal maxScore = 10m, decimal? weight = null)
    {
        var partial = await _partials.GetByIdAsync(partialId);
        if (partial?.Status == PartialStatus.Closed)
            return (false, null, "No se puede agregar actividad a un parcial cerrado.");

        var activity = new Activity
        {
            Id = Guid.NewGuid(), PartialId = partialId, Name = name, MaxScore = maxScore,
            Weight = weight, Active = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _repo.CreateAsync(activity);
        return (true, activity, null);
    }

    /// <summary>
    /// Performs no lookups and always reports success. A null score is passed through as is, and
    /// matching of existing grades is left to UpsertGradeAsync.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> SetGradeAsync(Guid activityId, Guid studentId, decimal? score)
    {
        var grade = new ActivityGrade
        {
            Id = Guid.NewGuid(), ActivityId = activityId, StudentId = studentId,
            Score = score, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _repo.UpsertGradeAsync(grade);
        return (true, null);
    }
}

public class ParticipationService
{
    private readonly IParticipationRepository _repo;

    public ParticipationService(IParticipationRepository repo) => _repo = repo;

    public Task<IEnumerable<ParticipationEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId) =>
        _repo.GetByStudentAndPartialAsync(studentId, partialId);
    public Task<IEnumerable<ParticipationEvent>> GetByPartialAsync(Guid partialId) =>
        _repo.GetByPartialAsync(partialId);

    /// <summary>
    /// Date is the local calendar day from DateTime.Today, while CreatedAt is UTC. Points are
    /// stored exactly as given, with no range check.
    /// </summary>
    public async Task AddEventAsync(Guid studentId, Guid partialId, string concept,
        decimal points, Guid teacherId, string? observation = null)
    {
        var e = new ParticipationEvent
        {
            Id = Guid.NewGuid(), StudentId = studentId, PartialId = partialId,
            Date = DateTime.Today, Concept = concept, Points = points,
            Observation = observation, TeacherId = teacherId, CreatedAt = DateTime.UtcNow
        };
        await _repo.CreateAsync(e);
    }
}

public class DisciplineService
{
    private readonly IDisciplineRepository _repo;

    public DisciplineService(IDisciplineRepository repo) => _repo = repo;

    public Task<IEnumerable<DisciplineEventType>> GetEventTypesAsync() => _repo.GetEventTypesAsync();
    public Task<IEnumerable<DisciplineEvent>> GetByStudentAndPartialAsync(Guid studentId, Guid partialId) =>
        _repo.GetByStudentAndPartialAsync(studentId, partialId);
    public Task<IEnumerable<DisciplineEvent>> GetByPartialAsync(Guid partialId) =>
        _repo.GetByPartialAsync(partialId);

    /// <summary>
    /// The penalty stored is penaltyOverride as supplied. The event type's PenalidadPredeterminada
    /// is not read here, so callers must pass the value they want recorded.
    /// </summary>
    public async Task AddEventAsync(Guid studentId, Guid partialId, Guid eventTypeId,
        decimal penaltyOverride, string concept, Guid teacherId, string? observation = null)
    {
        var e = new DisciplineEvent
        {
            Id = Guid.NewGuid(), StudentId = studentId, PartialId = partialId,
            DisciplineEventTypeId = eventTypeId, Date = DateTime.Today,
            Concept = concept, Penalty = penaltyOverride,
            Observation = observation, TeacherId = teacherId, CreatedAt = DateTime.UtcNow
        };
        await _repo.CreateEventAsync(e);
    }

    /// <summary>
    /// New types are created Active with the given default penalty. No check for a duplicate name
    /// is made.
    /// </summary>
    public async Task CreateEventTypeAsync(string nombre, decimal penalidad)
    {
        var t = new DisciplineEventType
        {
            Id = Guid.NewGuid(), Nombre = nombre,
            PenalidadPredeterminada = penalidad, Active = true, CreatedAt = DateTime.UtcNow
        };
        await _repo.CreateEventTypeAsync(t);
    }
}

public class ExamService
{
    private readonly IExamRepository _repo;

    public ExamService(IExamRepository repo) => _repo = repo;

    public Task<InternalExam?> GetInternalExamAsync(Guid partialId) =>
        _repo.GetInternalExamByPartialAsync(partialId);
    public Task<DepartmentalExam?> GetDepartmentalExamAsync(Guid partialId) =>
        _repo.GetDepartmentalExamByPartialAsync(partialId);

    /// <summary>
    /// Both exam creators store MaxScore with a default of 10 and return the new entity once the
    /// repository call completes.
    /// </summary>
    public async Task<InternalExam> CreateInternalExamAsync(Guid partialId, string name, decimal maxScore = 10m)
    {
        var exam = new InternalExam { Id = Guid.NewGuid(), PartialId = partialId, Name = name,
            MaxScore = maxScore, Active = true, CreatedAt = DateTime.UtcNow };
        await _repo.CreateInternalExamAsync(exam);
        return exam;
    }

    public async Task<DepartmentalExam> CreateDepartmentalExamAsync(Guid partialId, string name, decimal maxScore = 10m)
    {
        var exam = new DepartmentalExam { Id = Guid.NewGuid(), PartialId = partialId, Name = name,
            MaxScore = maxScore, Active = true, CreatedAt = DateTime.UtcNow };
        await _repo.CreateDepartmentalExamAsync(exam);
        return exam;
    }

    /// <summary>
    /// Reads any existing grade first so that an overwrite keeps the original Id, CreatedAt and
    /// Observacion. Only Score and UpdatedAt take new values, and a fresh Id is generated only for
    /// a first grade.
    /// </summary>
    public async Task SetInternalGradeAsync(Guid examId, Guid studentId, decimal? score)
    {
        var existing = await _repo.GetInternalGradeAsync(examId, studentId);
        var grade = new InternalExamGrade
        {
            Id = existing?.Id ?? Guid.NewGuid(), InternalExamId = examId,
            StudentId = studentId, Score = score, Observacion = existing?.Observacion,
            CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _repo.UpsertInternalGradeAsync(grade);
    }

    /// <summary>
    /// Works like SetInternalGradeAsync, except that ImportedFromFile is always overwritten by the
    /// argument. With the default of false, a manual re-entry of an imported grade clears the flag.
    /// </summary>
    public async Task SetDepartmentalGradeAsync(Guid examId, Guid studentId, decimal? score, bool importedFromFile = false)
    {
        var existing = await _repo.GetDepartmentalGradeAsync(examId, studentId);
        var grade = new DepartmentalExamGrade
        {
            Id = existing?.Id ?? Guid.NewGuid(), DepartmentalExamId = examId,
            StudentId = studentId, Score = score, Observacion = existing?.Observacion,
            ImportedFromFile = importedFromFile,
            CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        await _repo.UpsertDepartmentalGradeAsync(grade);
    }
}
