/*
 * xUnit creates a new instance of each derived test class for every test and runs its
 * InitializeAsync and DisposeAsync around that test. InitializeAsync builds a ServiceContainer on
 * a database file in a fresh temporary folder, registers the teacher docente and signs in.
 * DisposeAsync clears the SQLite connection pools and then deletes the folder. The helpers add the
 * usual fixtures on top of that state, and ClassAsync chains CycleAndGroupAsync and StudentAsync
 * into a ready class.
 */
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure;
using Microsoft.Data.Sqlite;

namespace DalteTix.Tests;

/// <summary>A ServiceContainer on a new SQLite file, joined as the desktop program joins it, with a signed-in teacher.</summary>
public abstract class ServiceTestBase : IAsyncLifetime
{
    protected const string Password = "contraseña-segura";
    /// <summary>
    /// A new Guid per instance gives every test its own folder, so database files do not collide
    /// between tests.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "daltetix-tests", Guid.NewGuid().ToString("N"));
    protected string DatabasePath => Path.Combine(Folder, "daltetix.db");
    /// <summary>
    /// Both fields are set in InitializeAsync; null! only keeps the nullable warnings quiet until
    /// then.
    /// </summary>
    protected ServiceContainer Services = null!;
    protected User Teacher = null!;

    public async Task InitializeAsync()
    {
        Services = new ServiceContainer(DatabasePath);
        await Services.InitializeAsync();
        // The registration result is not checked. A failed registration would surface as a null
        // User from the login below.
        await Services.Auth.RegisterAsync("docente", Password, "Laura", "Méndez");
        Teacher = (await Services.Auth.LoginAsync("docente", Password)).User!;
    }

    public Task DisposeAsync()
    {
        // Pooled connections can keep the database file open, so the pools are cleared first to
        // let Directory.Delete remove it.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
        return Task.CompletedTask;
    }

    protected async Task<(SchoolCycle Cycle, Group Group)> CycleAndGroupAsync()
    {
        var cycle = await Services.SchoolCycleService.CreateAsync("2026-2027", new DateTime(2026, 8, 1), new DateTime(2027, 7, 1));
        var group = await Services.GroupService.CreateAsync(cycle.Id, "1A", "1", "Matutino");
        return (cycle, group);
    }

    protected async Task<Student> StudentAsync(string matricula, string nombre = "Ana", string paterno = "López")
    {
        var (ok, student, error) = await Services.StudentService.CreateAsync(matricula, nombre, paterno);
        // Fails the test with the service's own message when creation is refused.
        Assert.True(ok, error);
        return student!;
    }

    /// <summary>A group-subject with its default configuration, one open partial and one enrolled student.</summary>
    protected async Task<(GroupSubject GroupSubject, Partial Partial, Student Student)> ClassAsync()
    {
        var (cycle, group) = await CycleAndGroupAsync();
        var (_, subject, _) = await Services.SubjectService.CreateAsync("Matemáticas", "mat1");
        var (_, gs, _) = await Services.GroupSubjectService.CreateAsync(cycle.Id, group.Id, subject!.Id, Teacher.Id);
        var partial = await Services.PartialService.CreateAsync(gs!.Id, 1, "Parcial 1", new DateTime(2026, 8, 1), new DateTime(2026, 10, 1));
        var student = await StudentAsync("A001");
        // The enrollment result is not checked. Tests that need the student enrolled rely on this
        // fresh group accepting the enrollment.
        await Services.EnrollmentService.EnrollAsync(student.Id, group.Id, cycle.Id);
        return (gs, partial, student);
    }
}
