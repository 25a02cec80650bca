/*
 * Exercises the services that record a partial's progress, each test on the class ClassAsync
 * builds. Partials are closed and reopened; attendance, activity grades, participation, discipline
 * and exam grades are written; recoveries are applied; and the audit log is read. Most tests write
 * a value, write it again or edit it, and read it back, checking that the later value replaced the
 * earlier one in a single row. GradeBookAsync reads one student's stored data for a partial and
 * passes it to GradeCalculationEngine.CalculatePartial, so the weighted grade is checked end to
 * end from stored rows.
 */
using DalteTix.Application.Calculation;
using DalteTix.Domain.Entities;

namespace DalteTix.Tests;

public class ProgressJobsTests : ServiceTestBase
{
    [Fact]
    public async Task Partials_close_once_and_reopen_only_with_a_reason()
    {
        var (gs, partial, _) = await ClassAsync();
        // A newly created partial is the active one for its group-subject until it is closed.
        Assert.Equal(partial.Id, (await Services.PartialService.GetActiveAsync(gs.Id))!.Id);

        Assert.True((await Services.PartialService.CloseAsync(partial.Id, Guid.NewGuid())).Success);
        var closed = await Services.PartialService.GetByIdAsync(partial.Id);
        // CloseAsync gets a random Guid, yet ClosedBy reads docente, the username ServiceTestBase
        // signed in. The closer is therefore recorded from the signed-in user, not from that
        // argument.
        Assert.Equal((PartialStatus.Closed, "docente"), (closed!.Status, closed.ClosedBy));
        Assert.Null(await Services.PartialService.GetActiveAsync(gs.Id));
        // Closing an already closed partial returns this message instead of succeeding again.
        Assert.Equal("El parcial ya está cerrado.", (await Services.PartialService.CloseAsync(partial.Id, Guid.NewGuid())).ErrorMessage);

        // A whitespace-only reason is refused. A real reason reopens the partial and is kept as
        // the Razon of an audit entry on the Partials entity.
        Assert.False((await Services.PartialService.ReopenAsync(partial.Id, " ")).Success);
        Assert.True((await Services.PartialService.ReopenAsync(partial.Id, "Corrección de calificaciones")).Success);
        Assert.Equal(PartialStatus.Open, (await Services.PartialService.GetByIdAsync(partial.Id))!.Status);
        Assert.Contains(await Services.Audit.GetByEntityAsync("Partials", partial.Id), a => a.Razon == "Corrección de calificaciones");
    }

    [Fact]
    public async Task Attendance_is_recorded_per_session_updated_in_place_and_refused_in_a_closed_partial()
    {
        var (gs, partial, student) = await ClassAsync();
        // CreateSessionAsync returns a success flag, the new session and a message. The last
        // argument becomes the session's Description.
        var (ok, session, _) = await Services.AttendanceService.CreateSessionAsync(partial.Id, gs.Id, new DateTime(2026, 8, 3), "Fracciones");
        Assert.True(ok);

        await Services.AttendanceService.RecordAttendanceAsync(session!.Id, student.Id, AttendanceValue.Falta);
        // Recording the same student in the same session again replaces the earlier Falta with
        // Retardo and its observation. Only one record exists afterwards.
        await Services.AttendanceService.RecordAttendanceAsync(session.Id, student.Id, AttendanceValue.Retardo, "Llegó 10 min tarde");

        var record = Assert.Single(await Services.AttendanceService.GetRecordsBySessionAsync(session.Id));
        Assert.Equal((AttendanceValue.Retardo, "Llegó 10 min tarde"), (record.Valor, record.Observacion));
        Assert.Single(await Services.AttendanceService.GetRecordsByStudentAndPartialAsync(student.Id, partial.Id));
        Assert.Equal("Fracciones", Assert.Single(await Services.AttendanceService.GetSessionsAsync(partial.Id)).Description);
        // A session id that does not exist is refused.
        Assert.False((await Services.AttendanceService.RecordAttendanceAsync(Guid.NewGuid(), student.Id, AttendanceValue.Asistencia)).Success);

        await Services.PartialService.CloseAsync(partial.Id, Guid.NewGuid());
        // Once the partial is closed, creating another session in it fails.
        Assert.False((await Services.AttendanceService.CreateSessionAsync(partial.Id, gs.Id, DateTime.Today)).Success);
    }

    [Fact]
    public async Task Activities_are_graded_with_the_last_grade_kept_and_refused_in_a_closed_partial()
    {
        var (_, partial, student) = await ClassAsync();
        // The third argument sets the maximum score, read back as MaxScore 20.
        var (ok, activity, _) = await Services.ActivityService.CreateAsync(partial.Id, "Tarea 1", 20m);
        Assert.True(ok);

        await Services.ActivityService.SetGradeAsync(activity!.Id, student.Id, 12m);
        // The second grade, 18, replaces 12, leaving one grade row for this student and partial.
        await Services.ActivityService.SetGradeAsync(activity.Id, student.Id, 18m);

        Assert.Equal(20m, Assert.Single(await Services.ActivityService.GetByPartialAsync(partial.Id)).MaxScore);
        Assert.Equal(18m, Assert.Single(await Services.ActivityService.GetGradesByStudentAndPartialAsync(student.Id, partial.Id)).Score);

        await Services.PartialService.CloseAsync(partial.Id, Guid.NewGuid());
        // A closed partial refuses new activities, just as it refuses new attendance sessions.
        Assert.False((await Services.ActivityService.CreateAsync(partial.Id, "Tarea 2")).Success);
    }

    [Fact]
    public async Task Participation_and_discipline_events_are_read_back_per_student_and_partial()
    {
        var (_, partial, student) = await ClassAsync();
        // The points and the teacher id given here are read back unchanged from the participation
        // event.
        await Services.ParticipationService.AddEventAsync(student.Id, partial.Id, "Pasó al pizarrón", 2m, Teacher.Id);
        await Services.DisciplineService.CreateEventTypeAsync("Uso de celular", 1.5m);
        var type = Assert.Single(await Services.DisciplineService.GetEventTypesAsync());
        // The type's default penalty, 1.5, is passed explicitly as the event's penalty and is
        // stored as Penalty.
        await Services.DisciplineService.AddEventAsync(student.Id, partial.Id, type.Id, type.PenalidadPredeterminada, "Celular en clase", Teacher.Id);

        var participation = Assert.Single(await Services.ParticipationService.GetByStudentAndPartialAsync(student.Id, partial.Id));
        Assert.Equal(("Pasó al pizarrón", 2m, Teacher.Id), (participation.Concept, participation.Points, participation.TeacherId));
        var discipline = Assert.Single(await Services.DisciplineService.GetByPartialAsync(partial.Id));
        Assert.Equal((type.Id, 1.5m, student.Id), (discipline.DisciplineEventTypeId, discipline.Penalty, discipline.StudentId));
        // A student with no events gets an empty list, not null.
        Assert.Empty(await Services.DisciplineService.GetByStudentAndPartialAsync(Guid.NewGuid(), partial.Id));
    }

    [Fact]
    public async Task Exam_grades_are_stored_with_the_last_one_kept()
    {
        var (_, partial, student) = await ClassAsync();
        // The internal exam is given a maximum score of 50. The departmental exam is created
        // without one.
        var internalExam = await Services.ExamService.CreateInternalExamAsync(partial.Id, "Examen parcial", 50m);
        var deptExam = await Services.ExamService.CreateDepartmentalExamAsync(partial.Id, "Departamental");

        await Services.ExamService.SetInternalGradeAsync(internalExam.Id, student.Id, 30m);
        await Services.ExamService.SetInternalGradeAsync(internalExam.Id, student.Id, 45m);
        await Services.ExamService.SetDepartmentalGradeAsync(deptExam.Id, student.Id, 6m);
        // The second departmental grade, 7.5 with importedFromFile set, replaces 6, and the flag
        // is stored with it.
        await Services.ExamService.SetDepartmentalGradeAsync(deptExam.Id, student.Id, 7.5m, importedFromFile: true);

        Assert.Equal(50m, (await Services.ExamService.GetInternalExamAsync(partial.Id))!.MaxScore);
        // Services.Exams reads the same rows that ExamService writes, so grades can be checked
        // below the service layer.
        Assert.Equal(45m, (await Services.Exams.GetInternalGradeAsync(internalExam.Id, student.Id))!.Score);
        var dept = Assert.Single(await Services.Exams.GetDepartmentalGradesByExamAsync(deptExam.Id));
        Assert.Equal((7.5m, true), (dept.Score, dept.ImportedFromFile));
        Assert.Equal(deptExam.Id, (await Services.ExamService.GetDepartmentalExamAsync(partial.Id))!.Id);

        // A rescheduled exam keeps its new date.
        internalExam.Date = new DateTime(2026, 9, 15);
        deptExam.Date = new DateTime(2026, 9, 22);
        // The repository update methods write the changed entities, and the service getters for
        // the partial return the new dates.
        await Services.Exams.UpdateInternalExamAsync(internalExam);
        await Services.Exams.UpdateDepartmentalExamAsync(deptExam);
        Assert.Equal((internalExam.Date, deptExam.Date), ((await Services.ExamService.GetInternalExamAsync(partial.Id))!.Date,
            (await Services.ExamService.GetDepartmentalExamAsync(partial.Id))!.Date));

        // A changed observation is re-saved, and a new score through the service keeps it.
        var internalGrade = (await Services.Exams.GetInternalGradeAsync(internalExam.Id, student.Id))!;
        internalGrade.Observacion = "Revisado con el alumno";
        await Services.Exams.UpsertInternalGradeAsync(internalGrade);
        dept.Observacion = "Capturado a mano";
        await Services.Exams.UpsertDepartmentalGradeAsync(dept);
        // These later scores, 40 and 8, reach rows whose observations were just edited. The
        // observations are still read back afterwards, so setting a score changes only the score
        // of the existing row.
        await Services.ExamService.SetInternalGradeAsync(internalExam.Id, student.Id, 40m);
        await Services.ExamService.SetDepartmentalGradeAsync(deptExam.Id, student.Id, 8m);
        Assert.Equal("Revisado con el alumno", (await Services.Exams.GetInternalGradeAsync(internalExam.Id, student.Id))!.Observacion);
        Assert.Equal("Capturado a mano", (await Services.Exams.GetDepartmentalGradeAsync(deptExam.Id, student.Id))!.Observacion);
    }

    // Gathers a student's partial as GradeBookPage does and runs the engine on it.
    private async Task<PartialGradeResult> GradeBookAsync(GroupSubject gs, Partial partial, Student student)
    {
        // The group-subject from ClassAsync gets a default evaluation configuration when it is
        // created, which is why config is null-forgiven below.
        var config = await Services.EvaluationConfigService.GetByGroupSubjectAsync(gs.Id);
        var internalExam = await Services.Exams.GetInternalExamByPartialAsync(partial.Id);
        var deptExam = await Services.Exams.GetDepartmentalExamByPartialAsync(partial.Id);
        // Both exams are null-forgiven when their grades are fetched, so a caller must create an
        // internal and a departmental exam for the partial first. The partial recovery, if any, is
        // passed last and sets the effective grade.
        return GradeCalculationEngine.CalculatePartial(student.Id, partial.Id, config!,
            await Services.Attendance.GetRecordsByStudentAndPartialAsync(student.Id, partial.Id),
            await Services.Activities.GetByPartialAsync(partial.Id),
            await Services.Activities.GetGradesByStudentAndPartialAsync(student.Id, partial.Id),
            await Services.Participation.GetByStudentAndPartialAsync(student.Id, partial.Id),
            await Services.Discipline.GetByStudentAndPartialAsync(student.Id, partial.Id),
            internalExam, await Services.Exams.GetInternalGradeAsync(internalExam!.Id, student.Id),
            deptExam, await Services.Exams.GetDepartmentalGradeAsync(deptExam!.Id, student.Id),
            await Services.RecoveryService.GetPartialRecoveryAsync(partial.Id, student.Id));
    }

    [Fact]
    public async Task The_grade_book_computes_the_partial_from_stored_data_and_a_recovery_replaces_it()
    {
        var (gs, partial, student) = await ClassAsync();
        // One session attended and one late make the attendance term 7.5 in the sum below.
        var (_, s1, _) = await Services.AttendanceService.CreateSessionAsync(partial.Id, gs.Id, new DateTime(2026, 8, 3));
        var (_, s2, _) = await Services.AttendanceService.CreateSessionAsync(partial.Id, gs.Id, new DateTime(2026, 8, 4));
        await Services.AttendanceService.RecordAttendanceAsync(s1!.Id, student.Id, AttendanceValue.Asistencia);
        await Services.AttendanceService.RecordAttendanceAsync(s2!.Id, student.Id, AttendanceValue.Retardo);
        var (_, activity, _) = await Services.ActivityService.CreateAsync(partial.Id, "Tarea 1");
        await Services.ActivityService.SetGradeAsync(activity!.Id, student.Id, 8m);
        await Services.ParticipationService.AddEventAsync(student.Id, partial.Id, "Participación", 5m, Teacher.Id);
        // The discipline event uses an unregistered random type id. Only its penalty of 2 matters
        // here, and the discipline term appears as 8 in the sum.
        await Services.DisciplineService.AddEventAsync(student.Id, partial.Id, Guid.NewGuid(), 2m, "Retardo reiterado", Teacher.Id);
        var internalExam = await Services.ExamService.CreateInternalExamAsync(partial.Id, "Interno");
        await Services.ExamService.SetInternalGradeAsync(internalExam.Id, student.Id, 9m);
        var deptExam = await Services.ExamService.CreateDepartmentalExamAsync(partial.Id, "Departamental");
        await Services.ExamService.SetDepartmentalGradeAsync(deptExam.Id, student.Id, 6m);

        // With the default weights, the terms are 0.75 + 2.4 + 0.5 + 0.8 + 1.8 + 1.2 = 7.45.
        var result = await GradeBookAsync(gs, partial, student);
        // 7.5*0.1 + 8*0.3 + 5*0.1 + 8*0.1 + 9*0.2 + 6*0.2
        Assert.Equal(7.45m, result.CalculatedGrade);
        // Without a recovery the effective grade is the calculated 7.45. Round turns it into 7.5,
        // not the even 7.4 that banker's rounding would give.
        Assert.Equal(7.5m, GradeCalculationEngine.Round(result.EffectiveGrade));

        // The recovery stores the calculated 7.45 as the original and 9 as the new grade.
        // Recomputing keeps CalculatedGrade at 7.45 but makes EffectiveGrade 9 and sets
        // HasRecovery.
        await Services.RecoveryService.ApplyPartialRecoveryAsync(partial.Id, student.Id, result.CalculatedGrade, 9m, "Examen de recuperación");
        var recovered = await GradeBookAsync(gs, partial, student);
        Assert.Equal((7.45m, 9m, true), (recovered.CalculatedGrade, recovered.EffectiveGrade, recovered.HasRecovery));
    }

    [Fact]
    public async Task Recoveries_need_a_reason_and_a_grade_from_0_to_10_and_are_audited()
    {
        var (gs, partial, student) = await ClassAsync();

        // Each refusal breaks one rule: a blank reason, a grade of 10.5, a grade of -1, or an
        // empty reason. None of them stores a recovery, as the null read shows.
        Assert.False((await Services.RecoveryService.ApplyPartialRecoveryAsync(partial.Id, student.Id, 5m, 8m, " ")).Success);
        Assert.False((await Services.RecoveryService.ApplyPartialRecoveryAsync(partial.Id, student.Id, 5m, 10.5m, "Examen")).Success);
        Assert.False((await Services.RecoveryService.ApplyCourseRecoveryAsync(gs.Id, student.Id, 5m, -1m, "Examen")).Success);
        Assert.False((await Services.RecoveryService.ApplyCourseRecoveryAsync(gs.Id, student.Id, 5m, 7m, "")).Success);
        Assert.Null(await Services.RecoveryService.GetPartialRecoveryAsync(partial.Id, student.Id));

        Assert.True((await Services.RecoveryService.ApplyPartialRecoveryAsync(partial.Id, student.Id, 5m, 8m, "Examen")).Success);
        Assert.True((await Services.RecoveryService.ApplyCourseRecoveryAsync(gs.Id, student.Id, 5.5m, 7m, "Extraordinario")).Success);
        var partialRecovery = await Services.RecoveryService.GetPartialRecoveryAsync(partial.Id, student.Id);
        // The recovery keeps the original grade, the new effective grade and the signed-in
        // teacher's id.
        Assert.Equal((5m, 8m, Teacher.Id), (partialRecovery!.OriginalCalculatedGrade, partialRecovery.EffectiveGrade, partialRecovery.TeacherId));
        var courseRecovery = await Services.RecoveryService.GetCourseRecoveryAsync(gs.Id, student.Id);
        Assert.Equal((5.5m, 7m), (courseRecovery!.OriginalFinalGrade, courseRecovery.EffectiveGrade));
        // Each applied recovery writes exactly one audit entry on its own entity, and the reason
        // becomes its Razon.
        Assert.Equal("Examen", Assert.Single(await Services.Audit.GetByEntityAsync("PartialRecoveries", partialRecovery.Id)).Razon);
        Assert.Single(await Services.Audit.GetByEntityAsync("CourseRecoveries", courseRecovery.Id));

        await Services.RecoveryService.UpsertFinalGradeAsync(gs.Id, student.Id, 5.5m, 5.5m);
        var first = await Services.RecoveryService.GetFinalGradeAsync(gs.Id, student.Id);
        await Services.RecoveryService.UpsertFinalGradeAsync(gs.Id, student.Id, 5.5m, 7m);
        var second = await Services.RecoveryService.GetFinalGradeAsync(gs.Id, student.Id);
        // The second upsert returns the same row Id with the new effective grade 7, so there is
        // one final-grade row per group-subject and student.
        Assert.Equal((first!.Id, 7m), (second!.Id, second.EffectiveGrade));
    }

    [Fact]
    public async Task The_audit_log_lists_what_the_services_did_newest_first()
    {
        // Creating a cycle, a group and a student writes three audit entries after the earlier
        // register and login ones.
        var (_, group) = await CycleAndGroupAsync();
        await StudentAsync("A001");

        // GetRecentAsync(3) returns only those last three entries, newest first, so the student
        // comes before the group and the cycle.
        var recent = (await Services.Audit.GetRecentAsync(3)).ToList();
        Assert.Equal(["Students", "Groups", "SchoolCycles"], recent.Select(a => a.Entidad));
        // Each entry records the operation Crear along with the signed-in username and user id.
        Assert.Equal(("Crear", "docente", Teacher.Id), (recent[1].Operacion, recent[1].Username, recent[1].UserId));
        Assert.Equal(group.Id, recent[1].EntidadId);
    }
}
