/*
 * Covers the account, catalog and configuration services, each test starting from the fresh
 * database and signed-in teacher that ServiceTestBase sets up. The tests pin how input is
 * normalized: usernames are trimmed and lower-cased, and codes and CURP are trimmed and
 * upper-cased. They check that duplicates and invalid values are refused with the services'
 * messages, and that updates, status changes and deletes can be read back. Two business rules are
 * checked through their codes in the error text: RN-004 for a repeated assignment and RN-006 for
 * weights that do not total 100 percent.
 */
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure;

namespace DalteTix.Tests;

public class AccountAndCatalogTests : ServiceTestBase
{
    [Fact]
    public async Task Accounts_register_log_in_in_any_case_and_refuse_bad_credentials()
    {
        var registered = await Services.Auth.RegisterAsync("Ana", Password, " Ana ", " Ruiz ", "ana@escuela.mx");
        Assert.True(registered.Success);
        // The username given as Ana is stored as ana.
        Assert.Equal("ana", registered.User!.Username);

        var login = await Services.Auth.LoginAsync("Ana", Password);
        Assert.True(login.Success, login.ErrorMessage);
        // Logging in as ANA works too, so login ignores case. CurrentUser is the user of the last
        // successful login.
        Assert.True((await Services.Auth.LoginAsync("ANA", Password)).Success);
        Assert.Equal(registered.User.Id, Services.Auth.CurrentUser!.Id);

        Assert.Equal("Contraseña incorrecta.", (await Services.Auth.LoginAsync("ana", "otra-contraseña")).ErrorMessage);
        Assert.False((await Services.Auth.LoginAsync("nadie", Password)).Success);
        // Both ANA and " Ana " count as duplicates of ana, so the username is trimmed and
        // lower-cased before the uniqueness check.
        Assert.False((await Services.Auth.RegisterAsync("ANA", Password, "Otra", "Ana")).Success);
        Assert.Equal("El nombre de usuario ya existe.", (await Services.Auth.RegisterAsync(" Ana ", Password, "Otra", "Ana")).ErrorMessage);
        // Núñez registers and then logs in as NÚÑEZ, so case folding covers accented letters as
        // well.
        Assert.True((await Services.Auth.RegisterAsync("Núñez", Password, "Eva", "Núñez")).Success);
        Assert.True((await Services.Auth.LoginAsync("NÚÑEZ", Password)).Success);
        // The five-character password corta is refused, while the longer test password is
        // accepted.
        Assert.False((await Services.Auth.RegisterAsync("beto", "corta", "Beto", "Gil")).Success);

        var stored = await Services.Users.GetByIdAsync(registered.User.Id);
        // A successful login stamps UltimoAcceso and writes a Login audit entry on the Users
        // entity.
        Assert.NotNull(stored!.UltimoAcceso);
        Assert.Contains(await Services.Audit.GetByEntityAsync("Users", stored.Id), a => a.Operacion == "Login");
        Assert.True(await Services.Auth.HasUsersAsync());
    }

    [Fact]
    public async Task A_second_initialization_of_the_same_file_applies_nothing_again()
    {
        // A second container opens the file that InitializeAsync already set up and initializes it
        // again. The teacher registered earlier can still log in afterwards.
        var again = new ServiceContainer(DatabasePath);
        await again.InitializeAsync();

        Assert.True((await again.Auth.LoginAsync("docente", Password)).Success);
    }

    [Fact]
    public async Task A_new_school_cycle_becomes_the_only_active_one_and_SetActive_switches()
    {
        var first = await Services.SchoolCycleService.CreateAsync("2025-2026", new DateTime(2025, 8, 1), new DateTime(2026, 7, 1));
        // A newly created cycle takes the active flag from the earlier one. The optional last
        // argument sets the number of partials, here 4.
        var second = await Services.SchoolCycleService.CreateAsync("2026-2027", new DateTime(2026, 8, 1), new DateTime(2027, 7, 1), 4);

        Assert.Equal(second.Id, (await Services.SchoolCycleService.GetActiveAsync())!.Id);
        Assert.False((await Services.SchoolCycleService.GetByIdAsync(first.Id))!.Activo);
        Assert.Equal(4, (await Services.SchoolCycleService.GetByIdAsync(second.Id))!.NumeroParciales);

        await Services.SchoolCycleService.SetActiveAsync(first.Id);
        // After SetActiveAsync, exactly one cycle is active, the one that was switched to.
        Assert.Equal([first.Id], (await Services.SchoolCycleService.GetAllAsync()).Where(c => c.Activo).Select(c => c.Id));
    }

    [Fact]
    public async Task Groups_are_created_listed_by_cycle_and_updated()
    {
        var (cycle, group) = await CycleAndGroupAsync();

        var listed = Assert.Single(await Services.GroupService.GetByCycleAsync(cycle.Id));
        // Matutino comes from CycleAndGroupAsync, and new groups start active.
        Assert.Equal(("1A", "1", "Matutino", true), (listed.Nombre, listed.Grado, listed.Turno, listed.Activo));

        listed.Nombre = "1B";
        await Services.GroupService.UpdateAsync(listed);
        var updated = await Services.GroupService.GetByIdAsync(group.Id);
        // UpdatedBy is filled with the signed-in username.
        Assert.Equal(("1B", "docente"), (updated!.Nombre, updated.UpdatedBy));
    }

    [Fact]
    public async Task Students_are_created_trimmed_refused_twice_updated_changed_and_deleted()
    {
        // The padded values are stored trimmed and the CURP is upper-cased. NombreCompleto joins
        // the name parts with single spaces.
        var (ok, student, _) = await Services.StudentService.CreateAsync(" A001 ", " Ana ", " López ", "Ruiz", " lora010101 ");
        Assert.True(ok);
        var stored = await Services.StudentService.GetByMatriculaAsync("A001");
        Assert.Equal(("Ana", "LORA010101", "Ana López Ruiz", StudentStatus.Activo),
            (stored!.Nombre, stored.CURP, stored.NombreCompleto, stored.Estado));

        Assert.Equal("La matrícula es obligatoria.", (await Services.StudentService.CreateAsync(" ", "Beto", "Gil")).Message);
        Assert.False((await Services.StudentService.CreateAsync("A001", "Beto", "Gil")).Success);
        // The duplicate check compares trimmed matrículas, so "A001 " is refused as well as
        // "A001".
        Assert.False((await Services.StudentService.CreateAsync("A001 ", "Beto", "Gil")).Success);

        stored.Telefono = "555-0101";
        stored.FechaNacimiento = new DateTime(2012, 3, 4);
        await Services.StudentService.UpdateAsync(stored);
        // The status change is given a reason. The phone and birth date updated just before
        // survive it.
        await Services.StudentService.ChangeStatusAsync(stored, StudentStatus.Inactivo, "Baja temporal");
        var changed = await Services.StudentService.GetByIdAsync(student!.Id);
        Assert.Equal(("555-0101", new DateTime(2012, 3, 4), StudentStatus.Inactivo), (changed!.Telefono, changed.FechaNacimiento, changed.Estado));

        await Services.StudentService.DeleteAsync(student.Id);
        Assert.Empty(await Services.StudentService.GetAllAsync());
    }

    [Fact]
    public async Task Subjects_are_created_validated_toggled_and_deleted()
    {
        // The code " fis1 " is stored as FIS1. Creating a subject with a blank name fails.
        var (ok, subject, _) = await Services.SubjectService.CreateAsync("Física", " fis1 ", "Mecánica");
        Assert.True(ok);
        Assert.Equal("FIS1", (await Services.SubjectService.GetByIdAsync(subject!.Id))!.Codigo);
        Assert.False((await Services.SubjectService.CreateAsync("  ")).ok);

        subject.Nombre = "";
        // An empty name is refused on update too. The valid rename that follows is saved.
        Assert.False((await Services.SubjectService.UpdateAsync(subject)).ok);
        subject.Nombre = "Física I";
        Assert.True((await Services.SubjectService.UpdateAsync(subject)).ok);

        // Toggling an active subject turns Activa to false and leaves the name unchanged.
        await Services.SubjectService.ToggleStatusAsync(subject);
        var toggled = await Services.SubjectService.GetByIdAsync(subject.Id);
        Assert.Equal(("Física I", false), (toggled!.Nombre, toggled.Activa));

        await Services.SubjectService.DeleteAsync(subject.Id);
        Assert.Empty(await Services.SubjectService.GetAllAsync());
    }

    [Fact]
    public async Task Enrollment_refuses_a_second_group_in_the_cycle_and_ChangeGroup_moves_the_student()
    {
        var (cycle, group) = await CycleAndGroupAsync();
        var other = await Services.GroupService.CreateAsync(cycle.Id, "1B", "1");
        var student = await StudentAsync("A001");

        Assert.True((await Services.EnrollmentService.EnrollAsync(student.Id, group.Id, cycle.Id)).ok);
        Assert.Equal("El alumno ya está inscrito en este grupo.", (await Services.EnrollmentService.EnrollAsync(student.Id, group.Id, cycle.Id)).error);
        // Enrolling the student in a second group of the same cycle is refused with a message that
        // points to a group change.
        Assert.Contains("Cambio de grupo", (await Services.EnrollmentService.EnrollAsync(student.Id, other.Id, cycle.Id)).error);

        // The old enrollment is still listed under its group, now with status CambioGrupo, an end
        // date, and the reason after the prefix "Cambio de grupo: ". A new active enrollment is
        // opened in the target group.
        Assert.True((await Services.EnrollmentService.ChangeGroupAsync(student.Id, cycle.Id, other.Id, "Horario")).ok);
        var closed = Assert.Single(await Services.EnrollmentService.GetByGroupAsync(group.Id));
        Assert.Equal((EnrollmentStatus.CambioGrupo, "Cambio de grupo: Horario"), (closed.Status, closed.Notes));
        Assert.NotNull(closed.EndDate);
        Assert.Equal(EnrollmentStatus.Activo, Assert.Single(await Services.EnrollmentService.GetByGroupAsync(other.Id)).Status);
    }

    [Fact]
    public async Task An_assignment_gets_its_default_configuration_and_cannot_be_repeated()
    {
        var (cycle, group) = await CycleAndGroupAsync();
        var (_, subject, _) = await Services.SubjectService.CreateAsync("Química");

        // Creating the assignment also creates its evaluation configuration and links it through
        // EvaluationConfigId. The default weights total 1.00, with activities averaged and a pass
        // threshold of 6.0.
        var (ok, gs, _) = await Services.GroupSubjectService.CreateAsync(cycle.Id, group.Id, subject!.Id, Teacher.Id);
        Assert.True(ok);
        var config = await Services.EvaluationConfigService.GetByGroupSubjectAsync(gs!.Id);
        Assert.Equal(config!.Id, (await Services.GroupSubjectService.GetByIdAsync(gs.Id))!.EvaluationConfigId);
        Assert.Equal([0.10m, 0.30m, 0.10m, 0.10m, 0.20m, 0.20m],
            [config.PesoAsistencia, config.PesoActividades, config.PesoParticipacion, config.PesoDisciplina, config.PesoExamenInterno, config.PesoExamenDepartamental]);
        Assert.Equal((ActivityWeightMode.Promedio, 6.0m), (config.ModoActividades, config.UmbralAprobacion));

        // Repeating the same cycle, group and subject is refused with RN-004 and adds no second
        // assignment.
        Assert.Contains("RN-004", (await Services.GroupSubjectService.CreateAsync(cycle.Id, group.Id, subject.Id, Teacher.Id)).ErrorMessage);
        Assert.Single(await Services.GroupSubjectService.GetByCycleAsync(cycle.Id));
    }

    [Fact]
    public async Task Evaluation_weights_are_saved_only_when_they_add_up_to_100_percent()
    {
        var (gs, _, _) = await ClassAsync();
        var config = (await Services.EvaluationConfigService.GetByGroupSubjectAsync(gs.Id))!;

        // Moving 0.10 from the departmental exam to activities keeps the total at 1.00, so the
        // save succeeds.
        config.PesoActividades = 0.40m;
        config.PesoExamenDepartamental = 0.10m;
        Assert.True((await Services.EvaluationConfigService.UpdateAsync(config)).Success);

        // Raising attendance to 0.50 makes the total 0.50 + 0.40 + 0.10 + 0.10 + 0.20 + 0.10 =
        // 1.40. It is refused, and the stored weights stay at the last valid save.
        config.PesoAsistencia = 0.50m;
        Assert.Contains("RN-006", (await Services.EvaluationConfigService.UpdateAsync(config)).ErrorMessage);

        var stored = await Services.EvaluationConfigService.GetByGroupSubjectAsync(gs.Id);
        Assert.Equal((0.10m, 0.40m, 0.10m), (stored!.PesoAsistencia, stored.PesoActividades, stored.PesoExamenDepartamental));
    }

    [Fact]
    public async Task App_settings_are_read_back_and_replaced()
    {
        await Services.AppSettings.SetAsync("Tema", "Claro");
        // Setting an existing key replaces its value. A key never set reads back as null.
        await Services.AppSettings.SetAsync("Tema", "Oscuro");

        Assert.Equal("Oscuro", await Services.AppSettings.GetAsync("Tema"));
        Assert.Null(await Services.AppSettings.GetAsync("Nada"));
    }
}
