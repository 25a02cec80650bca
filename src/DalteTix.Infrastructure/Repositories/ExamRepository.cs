/*
 * Stores and reads two parallel kinds of exam, internal and departmental, each attached to a
 * partial, along with one grade row per student per exam. Every method opens its own connection
 * from the shared DatabaseContext, runs a single Dapper statement and disposes the connection on
 * return, so no transaction or cached state links one call to the next. Guids are bound as their
 * string form and dates as ISO 8601 round-trip text, and every lookup here matches them in that
 * form. Exams are inserted once and then edited in place, while grades go through an upsert that
 * keeps one row per exam and student.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class ExamRepository : IExamRepository
{
    /// <summary>
    /// Connection factory shared by all methods; each call asks it for a fresh connection and
    /// disposes that connection before returning.
    /// </summary>
    private readonly DatabaseContext _db;
    public ExamRepository(DatabaseContext db) { _db = db; }

    // --- Internal ---
    public async Task<InternalExam?> GetInternalExamByPartialAsync(Guid partialId)
    {
        // The using declaration disposes the connection when the method returns, which happens
        // only after the awaited query has finished.
        using var conn = _db.CreateConnection();
        // The IsDeleted filter with LIMIT 1 yields one live exam for the partial, or null when
        // there is none; with no ORDER BY, which row comes back is not specified if several live
        // exams share the partial.
        return await conn.QueryFirstOrDefaultAsync<InternalExam>(
            "SELECT * FROM InternalExams WHERE PartialId=@id AND IsDeleted=0 LIMIT 1", new { id = partialId.ToString() });
    }

    public async Task CreateInternalExamAsync(InternalExam exam)
    {
        using var conn = _db.CreateConnection();
        // IsDeleted is written as the literal 0 rather than taken from the entity, so every new
        // exam starts live; a null Date is bound as NULL because of the ?. operator.
        await conn.ExecuteAsync("""
            INSERT INTO InternalExams (Id, PartialId, Name, Date, MaxScore, Active, CreatedAt, IsDeleted)
            VALUES (@Id, @PartialId, @Name, @Date, @MaxScore, @Active, @CreatedAt, 0)
            """, new { Id = exam.Id.ToString(), PartialId = exam.PartialId.ToString(), Name = exam.Name,
                       Date = exam.Date?.ToString("O"), exam.MaxScore, exam.Active, CreatedAt = exam.CreatedAt.ToString("O") });
    }

    public async Task UpdateInternalExamAsync(InternalExam exam)
    {
        using var conn = _db.CreateConnection();
        // Only the four editable columns change; PartialId and CreatedAt keep the values they were
        // inserted with.
        await conn.ExecuteAsync("UPDATE InternalExams SET Name=@Name, Date=@Date, MaxScore=@MaxScore, Active=@Active WHERE Id=@Id",
            new { Id = exam.Id.ToString(), exam.Name, Date = exam.Date?.ToString("O"), exam.MaxScore, exam.Active });
    }

    public async Task<InternalExamGrade?> GetInternalGradeAsync(Guid examId, Guid studentId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<InternalExamGrade>(
            "SELECT * FROM InternalExamGrades WHERE InternalExamId=@eid AND StudentId=@sid",
            new { eid = examId.ToString(), sid = studentId.ToString() });
    }

    public async Task UpsertInternalGradeAsync(InternalExamGrade grade)
    {
        using var conn = _db.CreateConnection();
        // Relies on a unique constraint over InternalExamId and StudentId. A second save for the
        // same pair keeps the first row's Id and CreatedAt and replaces only Score, Observacion
        // and UpdatedAt. For example, saving 8 and then 9 for one student leaves a single row with
        // Score 9.
        await conn.ExecuteAsync("""
            INSERT INTO InternalExamGrades (Id, InternalExamId, StudentId, Score, Observacion, CreatedAt, UpdatedAt)
            VALUES (@Id, @ExamId, @StudentId, @Score, @Obs, @CreatedAt, @UpdatedAt)
            ON CONFLICT(InternalExamId, StudentId) DO UPDATE SET Score=excluded.Score, Observacion=excluded.Observacion, UpdatedAt=excluded.UpdatedAt
            """, new { Id = grade.Id.ToString(), ExamId = grade.InternalExamId.ToString(),
                       StudentId = grade.StudentId.ToString(), grade.Score, Obs = grade.Observacion,
                       CreatedAt = grade.CreatedAt.ToString("O"), UpdatedAt = grade.UpdatedAt.ToString("O") });
    }

    // --- Departmental ---
    public async Task<DepartmentalExam?> GetDepartmentalExamByPartialAsync(Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<DepartmentalExam>(
            "SELECT * FROM DepartmentalExams WHERE PartialId=@id AND IsDeleted=0 LIMIT 1", new { id = partialId.ToString() });
    }

    public async Task CreateDepartmentalExamAsync(DepartmentalExam exam)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO DepartmentalExams (Id, PartialId, Name, Date, MaxScore, Active, CreatedAt, IsDeleted)
            VALUES (@Id, @PartialId, @Name, @Date, @MaxScore, @Active, @CreatedAt, 0)
            """, new { Id = exam.Id.ToString(), PartialId = exam.PartialId.ToString(), Name = exam.Name,
                       Date = exam.Date?.ToString("O"), exam.MaxScore, exam.Active, CreatedAt = exam.CreatedAt.ToString("O") });
    }

    public async Task UpdateDepartmentalExamAsync(DepartmentalExam exam)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE DepartmentalExams SET Name=@Name, Date=@Date, MaxScore=@MaxScore, Active=@Active WHERE Id=@Id",
            new { Id = exam.Id.ToString(), exam.Name, Date = exam.Date?.ToString("O"), exam.MaxScore, exam.Active });
    }

    public async Task<DepartmentalExamGrade?> GetDepartmentalGradeAsync(Guid examId, Guid studentId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<DepartmentalExamGrade>(
            "SELECT * FROM DepartmentalExamGrades WHERE DepartmentalExamId=@eid AND StudentId=@sid",
            new { eid = examId.ToString(), sid = studentId.ToString() });
    }

    public async Task UpsertDepartmentalGradeAsync(DepartmentalExamGrade grade)
    {
        using var conn = _db.CreateConnection();
        // Follows the same upsert pattern as internal grades, but also overwrites ImportedFromFile
        // on conflict, so the flag reflects whichever save happened last.
        await conn.ExecuteAsync("""
            INSERT INTO DepartmentalExamGrades (Id, DepartmentalExamId, StudentId, Score, Observacion, ImportedFromFile, CreatedAt, UpdatedAt)
            VALUES (@Id, @ExamId, @StudentId, @Score, @Obs, @Imported, @CreatedAt, @UpdatedAt)
            ON CONFLICT(DepartmentalExamId, StudentId) DO UPDATE SET Score=excluded.Score, Observacion=excluded.Observacion, ImportedFromFile=excluded.ImportedFromFile, UpdatedAt=excluded.UpdatedAt
            """, new { Id = grade.Id.ToString(), ExamId = grade.DepartmentalExamId.ToString(),
                       StudentId = grade.StudentId.ToString(), grade.Score, Obs = grade.Observacion,
                       Imported = grade.ImportedFromFile, CreatedAt = grade.CreatedAt.ToString("O"), UpdatedAt = grade.UpdatedAt.ToString("O") });
    }

    public async Task<IEnumerable<DepartmentalExamGrade>> GetDepartmentalGradesByExamAsync(Guid examId)
    {
        using var conn = _db.CreateConnection();
        // Returns every grade row for the exam, or an empty sequence when none exist; the order of
        // the rows is not specified.
        return await conn.QueryAsync<DepartmentalExamGrade>(
            "SELECT * FROM DepartmentalExamGrades WHERE DepartmentalExamId=@id", new { id = examId.ToString() });
    }
}
