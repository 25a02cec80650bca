/*
 * Persists partials of a group subject in the Partials table. It lists them in Number order, loads
 * one by id, finds the first open one, inserts new rows and saves status and closing changes. Each
 * method opens its own short-lived connection and converts Guids, dates and the status enum to
 * text by hand.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class PartialRepository : IPartialRepository
{
    private readonly DatabaseContext _db;

    public PartialRepository(DatabaseContext db) { _db = db; }

    public async Task<IEnumerable<Partial>> GetByGroupSubjectAsync(Guid groupSubjectId)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryAsync<Partial>(
            "SELECT * FROM Partials WHERE GroupSubjectId=@id ORDER BY Number",
            new { id = groupSubjectId.ToString() });
    }

    public async Task<Partial?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Partial>(
            "SELECT * FROM Partials WHERE Id=@id", new { id = id.ToString() });
    }

    public async Task<Partial?> GetActiveByGroupSubjectAsync(Guid groupSubjectId)
    {
        using var conn = _db.CreateConnection();
        // 'Open' must equal the PartialStatus name that ToString writes, since SQLite compares
        // text case-sensitively by default. With several open partials, the lowest Number wins.
        return await conn.QueryFirstOrDefaultAsync<Partial>(
            "SELECT * FROM Partials WHERE GroupSubjectId=@id AND Status='Open' ORDER BY Number LIMIT 1",
            new { id = groupSubjectId.ToString() });
    }

    public async Task CreateAsync(Partial partial)
    {
        using var conn = _db.CreateConnection();
        // Status is stored by enum name and dates as round-trip text, so the registered handlers
        // can parse them back.
        await conn.ExecuteAsync(@"INSERT INTO Partials (Id, GroupSubjectId, Number, Name, StartDate, EndDate, Status, CreatedAt, UpdatedAt)
VALUES (@Id, @GroupSubjectId, @Number, @Name, @StartDate, @EndDate, @Status, @CreatedAt, @UpdatedAt)",
            new
            {
                Id = partial.Id.ToString(), GroupSubjectId = partial.GroupSubjectId.ToString(),
                partial.Number, partial.Name, StartDate = partial.StartDate.ToString("O"), EndDate = partial.EndDate.ToString("O"),
                Status = partial.Status.ToString(),
                CreatedAt = partial.CreatedAt.ToString("O"), UpdatedAt = partial.UpdatedAt.ToString("O")
            });
    }

    public async Task UpdateAsync(Partial partial)
    {
        using var conn = _db.CreateConnection();
        // Changes only the status, snapshot, calculation and closing fields plus UpdatedAt;
        // Number, Name and the dates stay as created. A null snapshot id or date is written as
        // NULL, so passing null clears a stored value.
        await conn.ExecuteAsync(@"UPDATE Partials SET Status=@Status, ConfigurationSnapshotId=@ConfigSnap, CalculatedAt=@CalcAt,
ClosedBy=@ClosedBy, ClosedAt=@ClosedAt, UpdatedAt=@UpdatedAt WHERE Id=@Id",
            new
            {
                Id = partial.Id.ToString(),
                Status = partial.Status.ToString(),
                ConfigSnap = partial.ConfigurationSnapshotId?.ToString(),
                CalcAt = partial.CalculatedAt?.ToString("O"),
                partial.ClosedBy, ClosedAt = partial.ClosedAt?.ToString("O"),
                UpdatedAt = partial.UpdatedAt.ToString("O")
            });
    }
}
