/*
 * Persists a student's grade outcomes: recoveries of a single partial, the final grade for a group
 * subject, and recoveries of the whole course. Recoveries are append-only: each save inserts a new
 * row and each read returns the newest by CreatedAt. The final grade, by contrast, is kept as one
 * row per group subject and student through an upsert. Every call opens and disposes its own
 * connection, and binds Guids as strings and dates as ISO 8601 round-trip text.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class GradeRepository : IGradeRepository
{
    private readonly DatabaseContext _db;
    public GradeRepository(DatabaseContext db) { _db = db; }

    public async Task<PartialRecovery?> GetPartialRecoveryAsync(Guid partialId, Guid studentId)
    {
        using var conn = _db.CreateConnection();
        // Several recoveries may exist for the same partial and student, and ordering by CreatedAt
        // descending with LIMIT 1 picks the latest. Because CreatedAt is stored as round-trip
        // text, that string ordering matches the calendar only while the stored values share the
        // same format and offset suffix. For example, rows created at 10:00 and 11:30 on the same
        // day yield the 11:30 one.
        return await conn.QueryFirstOrDefaultAsync<PartialRecovery>(
            "SELECT * FROM PartialRecoveries WHERE PartialId=@pid AND StudentId=@sid ORDER BY CreatedAt DESC LIMIT 1",
            new { pid = partialId.ToString(), sid = studentId.ToString() });
    }

    public async Task CreatePartialRecoveryAsync(PartialRecovery recovery)
    {
        using var conn = _db.CreateConnection();
        // A plain insert with no conflict clause, so recording another recovery adds a row instead
        // of replacing the earlier one. The original, recovery and effective grades are stored
        // exactly as given; none of them is computed here.
        await conn.ExecuteAsync("""
            INSERT INTO PartialRecoveries (Id, PartialId, StudentId, OriginalCalculatedGrade, RecoveryGrade, EffectiveGrade, Date, TeacherId, Reason, Observation, CreatedAt)
            VALUES (@Id, @PartialId, @StudentId, @Original, @Recovery, @Effective, @Date, @Teacher, @Reason, @Obs, @CreatedAt)
            """, new { Id = recovery.Id.ToString(), PartialId = recovery.PartialId.ToString(),
                       StudentId = recovery.StudentId.ToString(), Original = recovery.OriginalCalculatedGrade,
                       Recovery = recovery.RecoveryGrade, Effective = recovery.EffectiveGrade,
                       Date = recovery.Date.ToString("O"), Teacher = recovery.TeacherId.ToString(),
                       recovery.Reason, Obs = recovery.Observation, CreatedAt = recovery.CreatedAt.ToString("O") });
    }

    public async Task<FinalGrade?> GetFinalGradeAsync(Guid groupSubjectId, Guid studentId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<FinalGrade>(
            "SELECT * FROM FinalGrades WHERE GroupSubjectId=@gsid AND StudentId=@sid",
            new { gsid = groupSubjectId.ToString(), sid = studentId.ToString() });
    }

    public async Task UpsertFinalGradeAsync(FinalGrade grade)
    {
        using var conn = _db.CreateConnection();
        // Recalculating overwrites CalculatedGrade, EffectiveGrade, CalculatedAt and UpdatedAt on
        // the existing pair, while the first row's Id survives. This depends on a unique
        // constraint over GroupSubjectId and StudentId.
        await conn.ExecuteAsync("""
            INSERT INTO FinalGrades (Id, GroupSubjectId, StudentId, CalculatedGrade, EffectiveGrade, CalculatedAt, UpdatedAt)
            VALUES (@Id, @GsId, @StudentId, @Calculated, @Effective, @CalcAt, @UpdatedAt)
            ON CONFLICT(GroupSubjectId, StudentId) DO UPDATE SET CalculatedGrade=excluded.CalculatedGrade, EffectiveGrade=excluded.EffectiveGrade, CalculatedAt=excluded.CalculatedAt, UpdatedAt=excluded.UpdatedAt
            """, new { Id = grade.Id.ToString(), GsId = grade.GroupSubjectId.ToString(),
                       StudentId = grade.StudentId.ToString(), Calculated = grade.CalculatedGrade, Effective = grade.EffectiveGrade,
                       CalcAt = grade.CalculatedAt.ToString("O"), UpdatedAt = grade.UpdatedAt.ToString("O") });
    }

    public async Task<CourseRecovery?> GetCourseRecoveryAsync(Guid groupSubjectId, Guid studentId)
    {
        using var conn = _db.CreateConnection();
        // A latest-wins lookup like the one for partial recoveries; it returns null when the
        // student has no course recovery.
        return await conn.QueryFirstOrDefaultAsync<CourseRecovery>(
            "SELECT * FROM CourseRecoveries WHERE GroupSubjectId=@gsid AND StudentId=@sid ORDER BY CreatedAt DESC LIMIT 1",
            new { gsid = groupSubjectId.ToString(), sid = studentId.ToString() });
    }

    public async Task CreateCourseRecoveryAsync(CourseRecovery recovery)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO CourseRecoveries (Id, GroupSubjectId, StudentId, OriginalFinalGrade, RecoveryGrade, EffectiveGrade, Date, TeacherId, Reason, Observation, CreatedAt)
            VALUES (@Id, @GsId, @StudentId, @Original, @Recovery, @Effective, @Date, @Teacher, @Reason, @Obs, @CreatedAt)
            """, new { Id = recovery.Id.ToString(), GsId = recovery.GroupSubjectId.ToString(),
                       StudentId = recovery.StudentId.ToString(), Original = recovery.OriginalFinalGrade,
                       Recovery = recovery.RecoveryGrade, Effective = recovery.EffectiveGrade,
                       Date = recovery.Date.ToString("O"), Teacher = recovery.TeacherId.ToString(),
                       recovery.Reason, Obs = recovery.Observation, CreatedAt = recovery.CreatedAt.ToString("O") });
    }
}
