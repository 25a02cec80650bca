/*
 * Reads and upserts key/value settings in the AppSettings table, opening a short-lived connection
 * for each call.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class AppSettingsRepository : IAppSettingsRepository
{
    private readonly DatabaseContext _db;

    public AppSettingsRepository(DatabaseContext db) { _db = db; }

    public async Task<string?> GetAsync(string key)
    {
        using var conn = _db.CreateConnection();
        // Returns null when the key has no row.
        return await conn.QueryFirstOrDefaultAsync<string?>(
            "SELECT Value FROM AppSettings WHERE Key=@key", new { key });
    }

    public async Task SetAsync(string key, string value)
    {
        using var conn = _db.CreateConnection();
        // SQLite UPSERT
        await conn.ExecuteAsync(@"INSERT INTO AppSettings (Key, Value, UpdatedAt) VALUES (@key, @value, @now)
ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value, UpdatedAt=excluded.UpdatedAt",
            new { key, value, now = DateTime.UtcNow.ToString("O") });
    }
}
