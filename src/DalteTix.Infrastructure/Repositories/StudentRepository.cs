/*
 * Reads and writes students with Dapper and treats rows with IsDeleted=1 as gone. Every read,
 * including the matricula uniqueness check, filters IsDeleted=0. Each method opens and disposes
 * its own connection. MatriculaExistsAsync can exclude one student id, so a student that keeps its
 * own matricula during an edit is not counted as a clash.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class StudentRepository : IStudentRepository
{
    private readonly DatabaseContext _db;

    public StudentRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<Student>> GetAllAsync()
    {
        using var conn = _db.CreateConnection();
        // Loads every live student at once with no paging, so the result grows with the whole
        // table minus deleted rows.
        return await conn.QueryAsync<Student>(
            "SELECT * FROM Students WHERE IsDeleted=0 ORDER BY ApellidoPaterno, Nombre");
    }

    public async Task<Student?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Student>(
            "SELECT * FROM Students WHERE Id=@id AND IsDeleted=0",
            new { id = id.ToString() });
    }

    public async Task<Student?> GetByMatriculaAsync(string matricula)
    {
        using var conn = _db.CreateConnection();
        // Returns null when no live student has this matricula. Deleted students holding the same
        // matricula are ignored, and the text comparison follows the database's collation.
        return await conn.QueryFirstOrDefaultAsync<Student>(
            "SELECT * FROM Students WHERE Matricula=@matricula AND IsDeleted=0",
            new { matricula });
    }

    public async Task CreateAsync(Student student)
    {
        using var conn = _db.CreateConnection();
        // A null FechaNacimiento binds as NULL, and any other value as round-trip text. Estado is
        // stored by its enum name, and IsDeleted is fixed at 0 so new students start live.
        await conn.ExecuteAsync(
            @"INSERT INTO Students (Id, Matricula, Nombre, ApellidoPaterno, ApellidoMaterno, CURP, FechaNacimiento, Foto, Telefono, ContactoTutor, Estado, CreatedAt, UpdatedAt, IsDeleted)
VALUES (@Id, @Matricula, @Nombre, @ApellidoPaterno, @ApellidoMaterno, @CURP, @FechaNacimiento, @Foto, @Telefono, @ContactoTutor, @Estado, @CreatedAt, @UpdatedAt, 0)",
            new { Id = student.Id.ToString(), student.Matricula, student.Nombre, student.ApellidoPaterno, student.ApellidoMaterno,
                  student.CURP, FechaNacimiento = student.FechaNacimiento?.ToString("O"), student.Foto, student.Telefono, student.ContactoTutor,
                  Estado = student.Estado.ToString(), CreatedAt = student.CreatedAt.ToString("O"), UpdatedAt = student.UpdatedAt.ToString("O") });
    }

    public async Task UpdateAsync(Student student)
    {
        using var conn = _db.CreateConnection();
        // Foto and CreatedAt are not in the SET list, so editing a student keeps the stored photo
        // and creation time. No IsDeleted filter applies, so a deleted id is still updated.
        await conn.ExecuteAsync(
            @"UPDATE Students SET Matricula=@Matricula, Nombre=@Nombre, ApellidoPaterno=@ApellidoPaterno,
ApellidoMaterno=@ApellidoMaterno, CURP=@CURP, FechaNacimiento=@FechaNacimiento, Telefono=@Telefono, ContactoTutor=@ContactoTutor,
Estado=@Estado, UpdatedAt=@UpdatedAt, UpdatedBy=@UpdatedBy
WHERE Id=@Id",
            new { Id = student.Id.ToString(), student.Matricula, student.Nombre, student.ApellidoPaterno,
                  student.ApellidoMaterno, student.CURP, FechaNacimiento = student.FechaNacimiento?.ToString("O"), student.Telefono, student.ContactoTutor,
                  Estado = student.Estado.ToString(), UpdatedAt = student.UpdatedAt.ToString("O"), student.UpdatedBy });
    }

    public async Task DeleteAsync(Guid id, Guid deletedBy)
    {
        using var conn = _db.CreateConnection();
        await conn.ExecuteAsync(
            "UPDATE Students SET IsDeleted=1, DeletedAt=@now, DeletedBy=@by WHERE Id=@id",
            new { id = id.ToString(), now = DateTime.UtcNow.ToString("O"), by = deletedBy.ToString() });
    }

    public async Task<bool> MatriculaExistsAsync(string matricula, Guid? excludeId = null)
    {
        using var conn = _db.CreateConnection();
        // Example: editing student A that keeps matricula M passes A's id, which excludes A's own
        // row, so the result is false unless another live student has M. A new student passes
        // null, so any live row with M counts.
        var sql = excludeId.HasValue
            ? "SELECT COUNT(*) FROM Students WHERE Matricula=@matricula AND IsDeleted=0 AND Id!=@excludeId"
            : "SELECT COUNT(*) FROM Students WHERE Matricula=@matricula AND IsDeleted=0";
        // excludeId is always supplied, as null when absent. The shorter SQL form does not
        // reference it, so binding it there has no effect.
        var count = await conn.ExecuteScalarAsync<int>(sql, new { matricula, excludeId = excludeId?.ToString() });
        // Any count above zero is a clash, so two existing duplicates give the same true as one.
        return count > 0;
    }
}
