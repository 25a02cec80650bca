/*
 * Keeps the links between a group, a subject, a teacher and a cycle in GroupSubjects via Dapper,
 * with soft deletion through IsDeleted. The two list queries hide deleted links. GetByIdAsync and
 * GetByCycleGroupSubjectAsync do not filter IsDeleted, so they also return soft-deleted links.
 * Each method opens and disposes its own connection and sends Guids as strings.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class GroupSubjectRepository : IGroupSubjectRepository
{
    private readonly DatabaseContext _db;

    public GroupSubjectRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<GroupSubject>> GetByCycleAsync(Guid cycleId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<GroupSubject>(
            "SELECT * FROM GroupSubjects WHERE CycleId=@cycleId AND IsDeleted=0",
            new { cycleId = cycleId.ToString() });
    }

    public async Task<IEnumerable<GroupSubject>> GetByGroupAsync(Guid groupId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<GroupSubject>(
            "SELECT * FROM GroupSubjects WHERE GroupId=@groupId AND IsDeleted=0",
            new { groupId = groupId.ToString() });
    }

    public async Task<GroupSubject?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        // Looks up by id alone with no IsDeleted condition, so a soft-deleted link is still
        // returned; null means no row with that id exists at all.
        return await conn.QueryFirstOrDefaultAsync<GroupSubject>(
            "SELECT * FROM GroupSubjects WHERE Id=@id",
            new { id = id.ToString() });
    }

    public async Task<GroupSubject?> GetByCycleGroupSubjectAsync(Guid cycleId, Guid groupId, Guid subjectId)
    {
        using var conn = _db.CreateConnection();
        // Finds the link for one cycle, group and subject triple, whether deleted or not. With no
        // ORDER BY, one of several matching rows may come back, and null means the triple has
        // never been stored.
        return await conn.QueryFirstOrDefaultAsync<GroupSubject>(
            "SELECT * FROM GroupSubjects WHERE CycleId=@cycleId AND GroupId=@groupId AND SubjectId=@subjectId",
            new { cycleId = cycleId.ToString(), groupId = groupId.ToString(), subjectId = subjectId.ToString() });
    }

    public async Task CreateAsync(GroupSubject gs)
    {
        using var conn = _db.CreateConnection();
        // EvaluationConfigId is optional: ?. turns a missing id into a null parameter, so the
        // column is stored as NULL rather than as a Guid string. Active is bound as the entity's
        // own value.
        await conn.ExecuteAsync(
            @"INSERT INTO GroupSubjects (Id, GroupId, SubjectId, TeacherId, CycleId, Active, EvaluationConfigId, CreatedAt, UpdatedAt, IsDeleted)
VALUES (@Id, @GroupId, @SubjectId, @TeacherId, @CycleId, @Active, @EvaluationConfigId, @CreatedAt, @UpdatedAt, 0)",
            new { Id = gs.Id.ToString(), GroupId = gs.GroupId.ToString(), SubjectId = gs.SubjectId.ToString(),
                  TeacherId = gs.TeacherId.ToString(), CycleId = gs.CycleId.ToString(),
                  gs.Active, EvaluationConfigId = gs.EvaluationConfigId?.ToString(),
                  CreatedAt = gs.CreatedAt.ToString("O"), UpdatedAt = gs.UpdatedAt.ToString("O") });
    }

    public async Task UpdateAsync(GroupSubject gs)
    {
        using var conn = _db.CreateConnection();
        // GroupId, SubjectId and CycleId are not in the SET list. On an existing link, only the
        // teacher, the active flag, the evaluation config and UpdatedAt can change.
        await conn.ExecuteAsync(
            "UPDATE GroupSubjects SET TeacherId=@TeacherId, Active=@Active, EvaluationConfigId=@EvaluationConfigId, UpdatedAt=@UpdatedAt WHERE Id=@Id",
            new { Id = gs.Id.ToString(), TeacherId = gs.TeacherId.ToString(),
                  gs.Active, EvaluationConfigId = gs.EvaluationConfigId?.ToString(),
                  UpdatedAt = gs.UpdatedAt.ToString("O") });
    }

    public async Task DeleteAsync(Guid id, Guid deletedBy)
    {
        using var conn = _db.CreateConnection();
        // Marks the link deleted with the server's UTC time. From then on the two list queries
        // skip it, while both lookups above still find it.
        await conn.ExecuteAsync(
            "UPDATE GroupSubjects SET IsDeleted=1, DeletedAt=@now WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O") });
    }
}
