CREATE TABLE Users (
    Id            TEXT PRIMARY KEY,
    Username      TEXT NOT NULL UNIQUE COLLATE NOCASE,
    PasswordHash  TEXT NOT NULL,
    Nombre        TEXT NOT NULL,
    Apellidos     TEXT NOT NULL,
    Email         TEXT,
    Activo        INTEGER NOT NULL DEFAULT 1,
    CreatedAt     TEXT NOT NULL,
    UltimoAcceso  TEXT,
    IsDeleted     INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AuditLogs (
    Id             TEXT PRIMARY KEY,
    UserId         TEXT,
    Username       TEXT NOT NULL,
    FechaHora      TEXT NOT NULL,
    Entidad        TEXT NOT NULL,
    EntidadId      TEXT,
    Operacion      TEXT NOT NULL,
    ValorAnterior  TEXT,
    ValorNuevo     TEXT,
    Razon          TEXT,
    DeviceId       TEXT,
    Origen         TEXT NOT NULL
);

CREATE TABLE AppSettings (
    Key        TEXT PRIMARY KEY,
    Value      TEXT,
    UpdatedAt  TEXT
);

CREATE TABLE SchoolCycles (
    Id               TEXT PRIMARY KEY,
    Nombre           TEXT NOT NULL,
    FechaInicio      TEXT NOT NULL,
    FechaFin         TEXT NOT NULL,
    Activo           INTEGER NOT NULL DEFAULT 0,
    PlantelId        TEXT,
    Observaciones    TEXT,
    NumeroParciales  INTEGER NOT NULL DEFAULT 3,
    CreatedAt        TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL,
    UpdatedBy        TEXT,
    IsDeleted        INTEGER NOT NULL DEFAULT 0,
    DeletedAt        TEXT,
    DeletedBy        TEXT
);

CREATE TABLE Groups (
    Id              TEXT PRIMARY KEY,
    CicloEscolarId  TEXT NOT NULL,
    Nombre          TEXT NOT NULL,
    Grado           TEXT NOT NULL,
    Turno           TEXT,
    Semestre        INTEGER,
    Activo          INTEGER NOT NULL DEFAULT 1,
    Observaciones   TEXT,
    CreatedAt       TEXT NOT NULL,
    UpdatedAt       TEXT NOT NULL,
    UpdatedBy       TEXT,
    IsDeleted       INTEGER NOT NULL DEFAULT 0,
    DeletedAt       TEXT,
    DeletedBy       TEXT
);

CREATE TABLE Students (
    Id               TEXT PRIMARY KEY,
    Matricula        TEXT NOT NULL,
    Nombre           TEXT NOT NULL,
    ApellidoPaterno  TEXT NOT NULL,
    ApellidoMaterno  TEXT,
    CURP             TEXT,
    FechaNacimiento  TEXT,
    Foto             TEXT,
    Telefono         TEXT,
    ContactoTutor    TEXT,
    Estado           TEXT NOT NULL,
    CreatedAt        TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL,
    UpdatedBy        TEXT,
    IsDeleted        INTEGER NOT NULL DEFAULT 0,
    DeletedAt        TEXT,
    DeletedBy        TEXT
);

CREATE TABLE Enrollments (
    Id         TEXT PRIMARY KEY,
    StudentId  TEXT NOT NULL,
    GroupId    TEXT NOT NULL,
    CycleId    TEXT NOT NULL,
    Status     TEXT NOT NULL,
    StartDate  TEXT NOT NULL,
    EndDate    TEXT,
    Notes      TEXT,
    CreatedAt  TEXT NOT NULL,
    CreatedBy  TEXT
);

CREATE TABLE Subjects (
    Id           TEXT PRIMARY KEY,
    Nombre       TEXT NOT NULL,
    Codigo       TEXT,
    Descripcion  TEXT,
    Activa       INTEGER NOT NULL DEFAULT 1,
    CreatedAt    TEXT NOT NULL,
    UpdatedAt    TEXT NOT NULL,
    UpdatedBy    TEXT,
    IsDeleted    INTEGER NOT NULL DEFAULT 0,
    DeletedAt    TEXT
);

CREATE TABLE GroupSubjects (
    Id                  TEXT PRIMARY KEY,
    GroupId             TEXT NOT NULL,
    SubjectId           TEXT NOT NULL,
    TeacherId           TEXT NOT NULL,
    CycleId             TEXT NOT NULL,
    Active              INTEGER NOT NULL DEFAULT 1,
    EvaluationConfigId  TEXT,
    CreatedAt           TEXT NOT NULL,
    UpdatedAt           TEXT NOT NULL,
    IsDeleted           INTEGER NOT NULL DEFAULT 0,
    DeletedAt           TEXT
);

CREATE TABLE EvaluationConfigurations (
    Id                       TEXT PRIMARY KEY,
    GroupSubjectId           TEXT NOT NULL,
    PesoAsistencia           REAL NOT NULL,
    PesoActividades          REAL NOT NULL,
    PesoParticipacion        REAL NOT NULL,
    PesoDisciplina           REAL NOT NULL,
    PesoExamenInterno        REAL NOT NULL,
    PesoExamenDepartamental  REAL NOT NULL,
    ValorAsistencia          REAL NOT NULL,
    ValorRetardo             REAL NOT NULL,
    ValorJustificada         REAL NOT NULL,
    ValorFalta               REAL NOT NULL,
    MetaParticipacion        REAL NOT NULL,
    ModoActividades          TEXT NOT NULL,
    UmbralAprobacion         REAL NOT NULL,
    CreatedAt                TEXT NOT NULL,
    UpdatedAt                TEXT NOT NULL,
    UpdatedBy                TEXT
);

CREATE TABLE Partials (
    Id                       TEXT PRIMARY KEY,
    GroupSubjectId           TEXT NOT NULL,
    Number                   INTEGER NOT NULL,
    Name                     TEXT NOT NULL,
    StartDate                TEXT NOT NULL,
    EndDate                  TEXT NOT NULL,
    Status                   TEXT NOT NULL,
    ConfigurationSnapshotId  TEXT,
    CalculatedAt             TEXT,
    ClosedBy                 TEXT,
    ClosedAt                 TEXT,
    CreatedAt                TEXT NOT NULL,
    UpdatedAt                TEXT NOT NULL
);

CREATE TABLE ClassSessions (
    Id              TEXT PRIMARY KEY,
    PartialId       TEXT NOT NULL,
    GroupSubjectId  TEXT NOT NULL,
    Date            TEXT NOT NULL,
    Description     TEXT,
    IsDeleted       INTEGER NOT NULL DEFAULT 0,
    CreatedAt       TEXT NOT NULL
);

CREATE TABLE AttendanceRecords (
    Id              TEXT PRIMARY KEY,
    ClassSessionId  TEXT NOT NULL,
    StudentId       TEXT NOT NULL,
    Valor           TEXT NOT NULL,
    Observacion     TEXT,
    CreatedAt       TEXT NOT NULL,
    UpdatedAt       TEXT NOT NULL,
    UNIQUE (ClassSessionId, StudentId)
);

CREATE TABLE Activities (
    Id           TEXT PRIMARY KEY,
    PartialId    TEXT NOT NULL,
    Name         TEXT NOT NULL,
    Description  TEXT,
    Date         TEXT,
    MaxScore     REAL NOT NULL,
    Weight       REAL,
    Active       INTEGER NOT NULL DEFAULT 1,
    IsDeleted    INTEGER NOT NULL DEFAULT 0,
    DeletedAt    TEXT,
    CreatedAt    TEXT NOT NULL,
    UpdatedAt    TEXT NOT NULL
);

CREATE TABLE ActivityGrades (
    Id           TEXT PRIMARY KEY,
    ActivityId   TEXT NOT NULL,
    StudentId    TEXT NOT NULL,
    Score        REAL,
    Observacion  TEXT,
    CreatedAt    TEXT NOT NULL,
    UpdatedAt    TEXT NOT NULL,
    UNIQUE (ActivityId, StudentId)
);

CREATE TABLE ParticipationEvents (
    Id           TEXT PRIMARY KEY,
    StudentId    TEXT NOT NULL,
    PartialId    TEXT NOT NULL,
    Date         TEXT NOT NULL,
    Concept      TEXT NOT NULL,
    Points       REAL NOT NULL,
    Observation  TEXT,
    TeacherId    TEXT NOT NULL,
    IsDeleted    INTEGER NOT NULL DEFAULT 0,
    CreatedAt    TEXT NOT NULL
);

CREATE TABLE DisciplineEventTypes (
    Id                       TEXT PRIMARY KEY,
    Nombre                   TEXT NOT NULL,
    PenalidadPredeterminada  REAL NOT NULL,
    Active                   INTEGER NOT NULL DEFAULT 1,
    IsSystemDefault          INTEGER NOT NULL DEFAULT 0,
    CreatedAt                TEXT NOT NULL,
    IsDeleted                INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DisciplineEvents (
    Id                     TEXT PRIMARY KEY,
    StudentId              TEXT NOT NULL,
    PartialId              TEXT NOT NULL,
    DisciplineEventTypeId  TEXT NOT NULL,
    Date                   TEXT NOT NULL,
    Concept                TEXT NOT NULL,
    Penalty                REAL NOT NULL,
    Observation            TEXT,
    TeacherId              TEXT NOT NULL,
    IsDeleted              INTEGER NOT NULL DEFAULT 0,
    CreatedAt              TEXT NOT NULL
);

CREATE TABLE InternalExams (
    Id         TEXT PRIMARY KEY,
    PartialId  TEXT NOT NULL,
    Name       TEXT NOT NULL,
    Date       TEXT,
    MaxScore   REAL NOT NULL,
    Active     INTEGER NOT NULL DEFAULT 1,
    CreatedAt  TEXT NOT NULL,
    IsDeleted  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE InternalExamGrades (
    Id              TEXT PRIMARY KEY,
    InternalExamId  TEXT NOT NULL,
    StudentId       TEXT NOT NULL,
    Score           REAL,
    Observacion     TEXT,
    CreatedAt       TEXT NOT NULL,
    UpdatedAt       TEXT NOT NULL,
    UNIQUE (InternalExamId, StudentId)
);

CREATE TABLE DepartmentalExams (
    Id         TEXT PRIMARY KEY,
    PartialId  TEXT NOT NULL,
    Name       TEXT NOT NULL,
    Date       TEXT,
    MaxScore   REAL NOT NULL,
    Active     INTEGER NOT NULL DEFAULT 1,
    CreatedAt  TEXT NOT NULL,
    IsDeleted  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DepartmentalExamGrades (
    Id                  TEXT PRIMARY KEY,
    DepartmentalExamId  TEXT NOT NULL,
    StudentId           TEXT NOT NULL,
    Score               REAL,
    Observacion         TEXT,
    ImportedFromFile    INTEGER NOT NULL DEFAULT 0,
    CreatedAt           TEXT NOT NULL,
    UpdatedAt           TEXT NOT NULL,
    UNIQUE (DepartmentalExamId, StudentId)
);

CREATE TABLE PartialRecoveries (
    Id                       TEXT PRIMARY KEY,
    PartialId                TEXT NOT NULL,
    StudentId                TEXT NOT NULL,
    OriginalCalculatedGrade  REAL NOT NULL,
    RecoveryGrade            REAL NOT NULL,
    EffectiveGrade           REAL NOT NULL,
    Date                     TEXT NOT NULL,
    TeacherId                TEXT NOT NULL,
    Reason                   TEXT NOT NULL,
    Observation              TEXT,
    CreatedAt                TEXT NOT NULL
);

CREATE TABLE CourseRecoveries (
    Id                  TEXT PRIMARY KEY,
    GroupSubjectId      TEXT NOT NULL,
    StudentId           TEXT NOT NULL,
    OriginalFinalGrade  REAL NOT NULL,
    RecoveryGrade       REAL NOT NULL,
    EffectiveGrade      REAL NOT NULL,
    Date                TEXT NOT NULL,
    TeacherId           TEXT NOT NULL,
    Reason              TEXT NOT NULL,
    Observation         TEXT,
    CreatedAt           TEXT NOT NULL
);

CREATE TABLE FinalGrades (
    Id               TEXT PRIMARY KEY,
    GroupSubjectId   TEXT NOT NULL,
    StudentId        TEXT NOT NULL,
    CalculatedGrade  REAL NOT NULL,
    EffectiveGrade   REAL NOT NULL,
    CalculatedAt     TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL,
    UNIQUE (GroupSubjectId, StudentId)
);
