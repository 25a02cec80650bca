/*
 * Async storage for students found by id or matricula, plus a matricula existence check with an
 * optional id to exclude, and deletion taking a deletedBy id.
 */
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Interfaces;

public interface IStudentRepository
{
    Task<IEnumerable<Student>> GetAllAsync();
    Task<Student?> GetByIdAsync(Guid id);
    Task<Student?> GetByMatriculaAsync(string matricula);
    Task CreateAsync(Student student);
    Task UpdateAsync(Student student);
    Task DeleteAsync(Guid id, Guid deletedBy);
    Task<bool> MatriculaExistsAsync(string matricula, Guid? excludeId = null);
}
