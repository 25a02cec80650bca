/*
 * Reads and writes activities and their per-student grades through Dapper. Each call opens its own
 * connection from DatabaseContext and disposes it when the call ends. Guids are passed as strings
 * and timestamps as round-trip "O" strings, so every comparison is against those text forms.
 * Deleting an activity only flags the row: the list and join queries skip flagged activities, but
 * lookup by id does not. Grades are saved with an insert-or-update keyed on the activity and
 * student pair.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class ActivityRepository : IActivityRepository
{
    private readonly DatabaseContext _db;
    public ActivityRepository(DatabaseContext db) => _db = db;

    /// <summary>
    /// Returns the partial's undeleted activities, oldest first by CreatedAt. The id is sent as a
    /// string so it matches the PartialId text that CreateAsync stores.
    /// </summary>
    public async Task<IEnumerable<Activity>> GetByPartialAsync(Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<Activity>(
            "SELECT * FROM Activities WHERE PartialId=@id AND IsDeleted=0 ORDER BY CreatedAt", new { id = partialId.ToString() });
    }

    /// <summary>
    /// Returns null when no row has this id. Soft-deleted activities are still returned, because
    /// IsDeleted is not checked here.
    /// </summary>
    public async Task<Activity?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Activity>(
            "SELECT * FROM Activities WHERE Id=@id", new { id = id.ToString() });
    }

    /// <summary>
    /// Inserts the row with IsDeleted fixed at 0 and DeletedAt left unset. A null Date gives a null
    /// parameter, so the column is stored as NULL.
    /// </summary>
    public async Task CreateAsync(Activity activity)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO Activities (Id, PartialId, Name, Description, Date, MaxScore, Weight, Active, CreatedAt, UpdatedAt, IsDeleted)
            VALUES (@Id, @PartialId, @Name, @Description, @Date, @MaxScore, @Weight, @Active, @CreatedAt, @UpdatedAt, 0)
            """, new { Id = activity.Id.ToString(), PartialId = activity.PartialId.ToString(), activity.Name, activity.Description, Date = activity.Date?.ToString("O"), activity.MaxScore, activity.Weight, activity.Active, CreatedAt = activity.CreatedAt.ToString("O"), UpdatedAt = activity.UpdatedAt.ToString("O") });
    }

    /// <summary>
    /// Changes only Name, MaxScore, Weight, Active and UpdatedAt; PartialId, Description, Date and
    /// CreatedAt keep their stored values. UpdatedAt is copied from the entity, so the caller must
    /// set it.
    /// </summary>
    public async Task UpdateAsync(Activity activity)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE Activities SET Name=@Name, MaxScore=@MaxScore, Weight=@Weight, Active=@Active, UpdatedAt=@UpdatedAt WHERE Id=@Id",
            new { Id = activity.Id.ToString(), activity.Name, activity.MaxScore, activity.Weight, activity.Active, UpdatedAt = activity.UpdatedAt.ToString("O") });
    }

    /// <summary>
    /// Soft delete: sets the flag and stamps DeletedAt with the current UTC time. The activity's
    /// grade rows are left in place.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("UPDATE Activities SET IsDeleted=1, DeletedAt=@now WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O") });
    }

    /// <summary>
    /// Returns every grade of the activity in no set order, even if the activity itself is flagged
    /// deleted.
    /// </summary>
    public async Task<IEnumerable<ActivityGrade>> GetGradesByActivityAsync(Guid activityId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<ActivityGrade>(
            "SELECT * FROM ActivityGrades WHERE ActivityId=@id", new { id = activityId.ToString() });
    }

    /// <summary>
    /// The join keeps only grades whose activity belongs to the partial and is not deleted.
    /// </summary>
    public async Task<IEnumerable<ActivityGrade>> GetGradesByStudentAndPartialAsync(Guid studentId, Guid partialId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<ActivityGrade>("""
            SELECT ag.* FROM ActivityGrades ag
            INNER JOIN Activities a ON a.Id = ag.ActivityId
            WHERE ag.StudentId=@studentId AND a.PartialId=@partialId AND a.IsDeleted=0
            """, new { studentId = studentId.ToString(), partialId = partialId.ToString() });
    }

    /// <summary>
    /// If a row for this ActivityId and StudentId already exists, it keeps its Id and CreatedAt and
    /// takes the new Score, Observacion and UpdatedAt. For example, saving 8 and then 9 for one
    /// student leaves a single row holding 9. ON CONFLICT requires a unique constraint on that
    /// pair.
    /// </summary>
    public async Task UpsertGradeAsync(ActivityGrade grade)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO ActivityGrades (Id, ActivityId, StudentId, Score, Observacion, CreatedAt, UpdatedAt)
            VALUES (@Id, @ActivityId, @StudentId, @Score, @Observacion, @CreatedAt, @UpdatedAt)
            ON CONFLICT(ActivityId, StudentId) DO UPDATE SET Score=excluded.Score, Observacion=excluded.Observacion, UpdatedAt=excluded.UpdatedAt
            """, new { Id = grade.Id.ToString(), ActivityId = grade.ActivityId.ToString(), StudentId = grade.StudentId.ToString(), grade.Score, grade.Observacion, CreatedAt = grade.CreatedAt.ToString("O"), UpdatedAt = grade.UpdatedAt.ToString("O") });
    }
}
