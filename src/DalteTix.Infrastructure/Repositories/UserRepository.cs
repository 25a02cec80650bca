/*
 * Loads and saves user accounts, handling deletion as an IsDeleted flag. The password is only ever
 * stored and read as the hash the caller supplies.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class UserRepository : IUserRepository
{
    private readonly DatabaseContext _db;
    public UserRepository(DatabaseContext db) { _db = db; }

    public async Task<User?> GetByUsernameAsync(string username)
    {
        using var conn = _db.CreateConnection();
        // Deleted accounts are excluded, so null means that no live user has that username.
        return await conn.QueryFirstOrDefaultAsync<User>(
            "SELECT * FROM Users WHERE Username = @username AND IsDeleted = 0",
            new { username });
    }

    public async Task<User?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<User>(
            "SELECT * FROM Users WHERE Id = @id",
            new { id = id.ToString() });
    }

    public async Task CreateAsync(User user)
    {
        using var conn = _db.CreateConnection();
        // New accounts are written live with IsDeleted set to 0, and CreatedAt is stored as
        // round-trip text.
        await conn.ExecuteAsync("""
            INSERT INTO Users (Id, Username, PasswordHash, Nombre, Apellidos, Email, Activo, CreatedAt, IsDeleted)
            VALUES (@Id, @Username, @PasswordHash, @Nombre, @Apellidos, @Email, @Activo, @CreatedAt, 0)
            """, new {
                Id = user.Id.ToString(), user.Username, user.PasswordHash,
                user.Nombre, user.Apellidos, user.Email, user.Activo,
                CreatedAt = user.CreatedAt.ToString("O")
            });
    }

    public async Task UpdateAsync(User user)
    {
        using var conn = _db.CreateConnection();
        // Writes every editable column at once, so callers should load the user first and change
        // only the fields they intend to change. A null UltimoAcceso clears the stored last-access
        // value.
        await conn.ExecuteAsync("""
            UPDATE Users SET Username=@Username, PasswordHash=@PasswordHash, Nombre=@Nombre,
            Apellidos=@Apellidos, Email=@Email, Activo=@Activo, UltimoAcceso=@UltimoAcceso
            WHERE Id = @Id
            """, new {
                Id = user.Id.ToString(), user.Username, user.PasswordHash,
                user.Nombre, user.Apellidos, user.Email, user.Activo,
                UltimoAcceso = user.UltimoAcceso?.ToString("O")
            });
    }

    public async Task<bool> ExistsAnyAsync()
    {
        using var conn = _db.CreateConnection();
        // Returns true as soon as one non-deleted user exists; a table holding only deleted users
        // counts as empty.
        return await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Users WHERE IsDeleted = 0") > 0;
    }
}
