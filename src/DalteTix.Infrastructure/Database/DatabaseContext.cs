/*
 * Holds the SQLite connection string and brings the schema up to date from SQL scripts embedded in
 * the assembly. The constructor registers the Dapper type handlers and creates the database
 * folder. CreateConnection hands out new, unopened connections that callers dispose.
 * ApplyMigrationsAsync reads _MigrationHistory and runs each embedded script not yet listed there
 * in its own transaction. The history row is recorded in that same transaction, so a script is
 * either applied and recorded, or neither.
 */
using System.Data;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace DalteTix.Infrastructure.Database;

public class DatabaseContext
{
    private readonly string _connectionString;

    public DatabaseContext(string databasePath)
    {
        DapperTypeHandlerConfig.Initialize();
        _connectionString = $"Data Source={databasePath}";
        EnsureDirectory(databasePath);
    }

    public SqliteConnection CreateConnection()
    {
        return new SqliteConnection(_connectionString);
    }

    public async Task ApplyMigrationsAsync()
    {
        using var connection = CreateConnection();
        await connection.OpenAsync();
        await connection.ExecuteAsync("PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;");

        // Create migration history table if not exists
        await connection.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS _MigrationHistory (
    MigrationName TEXT PRIMARY KEY,
    AppliedAt     TEXT NOT NULL
)");

        var applied = (await connection.QueryAsync<string>(
            "SELECT MigrationName FROM _MigrationHistory")).ToHashSet();

        var assembly = Assembly.GetExecutingAssembly();
        // Sorted by the full resource name as text, so numeric prefixes set the order only while
        // they have equal width, such as 001 and 002.
        var resourceNames = assembly.GetManifestResourceNames()
            .Where(r => r.Contains("Migrations") && r.EndsWith(".sql"))
            .OrderBy(r => r)
            .ToList();

        foreach (var resourceName in resourceNames)
        {
            // Strip .sql from resource name: e.g. "Migrations.001_InitialSchema.sql" -> "001_InitialSchema"
            var migrationName = resourceName.Split('.')[^2]; // second-to-last part in resource path

            if (applied.Contains(migrationName))
                continue;

            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var reader = new StreamReader(stream);
            var sql = await reader.ReadToEndAsync();

            // If a statement or the history insert throws, the rollback discards the whole script
            // and its history row. The rethrow stops all later scripts, so the next run starts
            // again from the failed one.
            using var tx = connection.BeginTransaction();
            try
            {
                // Split on statement boundaries for SQLite compatibility
                // Execute each statement separately
                var statements = SplitSqlStatements(sql);
                foreach (var stmt in statements)
                {
                    var trimmed = stmt.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed) &&
                        !trimmed.StartsWith("PRAGMA", StringComparison.OrdinalIgnoreCase))
                    {
                        await connection.ExecuteAsync(trimmed, transaction: tx);
                    }
                }

                await connection.ExecuteAsync(
                    "INSERT INTO _MigrationHistory (MigrationName, AppliedAt) VALUES (@name, @now)",
                    new { name = migrationName, now = DateTime.UtcNow.ToString("O") },
                    tx);

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Splits on semicolons outside single- or double-quoted text. For example, "INSERT INTO T
    /// VALUES ('a;b'); SELECT 1" gives two statements. A doubled quote closes and reopens the
    /// string, so the state stays right. ";;" yields empty pieces, which the caller filters out.
    /// </summary>
    private static IEnumerable<string> SplitSqlStatements(string sql)
    {
        var statements = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inString = false;
        char stringChar = '\'';

        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];

            if (!inString && (c == '\'' || c == '"'))
            {
                inString = true;
                stringChar = c;
                current.Append(c);
                continue;
            }

            if (inString && c == stringChar)
            {
                inString = false;
                current.Append(c);
                continue;
            }

            if (!inString && c == ';')
            {
                statements.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // Keeps a final statement that has no trailing semicolon.
        var last = current.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(last))
            statements.Add(last);

        return statements;
    }

    private static void EnsureDirectory(string databasePath)
    {
        // A bare file name gives an empty directory, so nothing is created and the file resolves
        // against the working directory.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }
}
