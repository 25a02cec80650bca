/*
 * Builds the application's whole object graph by hand from one database path: a single
 * DatabaseContext feeds every repository, and services are then built from those repositories and
 * from each other. Construction order is therefore a rule: repositories before services, Auth
 * before any service that takes it, and StudentService and EnrollmentService before ImportExport.
 * The constructor only wires objects; InitializeAsync is a separate call that applies migrations
 * through the same context.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Application.Services;
using DalteTix.Infrastructure.Database;
using DalteTix.Infrastructure.Repositories;
using DalteTix.Infrastructure.Services;

namespace DalteTix.Infrastructure;

/// <summary>Configuración de inyección de dependencias para toda la aplicación.</summary>
public class ServiceContainer
{
    /// <summary>
    /// The one context instance handed to every repository below, so all data access in this
    /// container goes through shared state rather than separate connections per repository.
    /// </summary>
    private readonly DatabaseContext _db;

    // Repositorios
    public IUserRepository Users { get; }
    public ISchoolCycleRepository SchoolCycles { get; }
    public IGroupRepository Groups { get; }
    public IStudentRepository Students { get; }
    public IEnrollmentRepository Enrollments { get; }
    public ISubjectRepository Subjects { get; }
    public IGroupSubjectRepository GroupSubjects { get; }
    public IEvaluationConfigRepository EvaluationConfigs { get; }
    public IPartialRepository Partials { get; }
    public IAttendanceRepository Attendance { get; }
    public IActivityRepository Activities { get; }
    public IParticipationRepository Participation { get; }
    public IDisciplineRepository Discipline { get; }
    public IExamRepository Exams { get; }
    public IGradeRepository Grades { get; }
    public IAuditRepository Audit { get; }
    public IAppSettingsRepository AppSettings { get; }

    // Servicios
    public AuthService Auth { get; }
    public SchoolCycleService SchoolCycleService { get; }
    public GroupService GroupService { get; }
    public StudentService StudentService { get; }
    public SubjectService SubjectService { get; }
    public EnrollmentService EnrollmentService { get; }
    public GroupSubjectService GroupSubjectService { get; }
    public EvaluationConfigService EvaluationConfigService { get; }
    public PartialService PartialService { get; }
    public AttendanceService AttendanceService { get; }
    public ActivityService ActivityService { get; }
    public ParticipationService ParticipationService { get; }
    public DisciplineService DisciplineService { get; }
    public ExamService ExamService { get; }
    public RecoveryService RecoveryService { get; }
    public ImportExportService ImportExport { get; }

    public ServiceContainer(string databasePath)
    {
        _db = new DatabaseContext(databasePath);

        // Repositorios
        Users = new UserRepository(_db);
        SchoolCycles = new SchoolCycleRepository(_db);
        Groups = new GroupRepository(_db);
        Students = new StudentRepository(_db);
        Enrollments = new EnrollmentRepository(_db);
        Subjects = new SubjectRepository(_db);
        GroupSubjects = new GroupSubjectRepository(_db);
        EvaluationConfigs = new EvaluationConfigRepository(_db);
        Partials = new PartialRepository(_db);
        Attendance = new AttendanceRepository(_db);
        Activities = new ActivityRepository(_db);
        Participation = new ParticipationRepository(_db);
        Discipline = new DisciplineRepository(_db);
        Exams = new ExamRepository(_db);
        Grades = new GradeRepository(_db);
        Audit = new AuditRepository(_db);
        AppSettings = new AppSettingsRepository(_db);

        // Servicios
        Auth = new AuthService(Users, Audit);
        SchoolCycleService = new SchoolCycleService(SchoolCycles, Audit, Auth);
        GroupService = new GroupService(Groups, Enrollments, Audit, Auth);
        StudentService = new StudentService(Students, Audit, Auth);
        SubjectService = new SubjectService(Subjects, Audit, Auth);
        EnrollmentService = new EnrollmentService(Enrollments, Audit, Auth);
        GroupSubjectService = new GroupSubjectService(GroupSubjects, EvaluationConfigs, Audit, Auth);
        EvaluationConfigService = new EvaluationConfigService(EvaluationConfigs, Audit, Auth);
        PartialService = new PartialService(Partials, EvaluationConfigs, Audit, Auth);
        // The five services from here through ExamService receive neither Audit nor Auth, unlike
        // the rest.
        AttendanceService = new AttendanceService(Attendance, Partials);
        ActivityService = new ActivityService(Activities, Partials);
        ParticipationService = new ParticipationService(Participation);
        DisciplineService = new DisciplineService(Discipline);
        ExamService = new ExamService(Exams);
        // RecoveryService combines grades, partials and group-subject data with audit and auth, so
        // all four repositories and Auth must already be assigned.
        RecoveryService = new RecoveryService(Grades, Partials, GroupSubjects, Audit, Auth);
        // ImportExport takes two services as well as the Students repository, so it has to be the
        // last assignment, after StudentService and EnrollmentService exist.
        ImportExport = new ImportExportService(StudentService, EnrollmentService, Students, Audit, Auth);
    }

    /// <summary>Inicializa la base de datos (crea tablas si no existen).</summary>
    public async Task InitializeAsync()
    {
        // Runs migrations on the shared context; callers await this after construction because the
        // constructor itself does not touch the schema.
        await _db.ApplyMigrationsAsync();
    }
}
