using DalteTix.Application.Calculation;
using DalteTix.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalteTix.Presentation.Helpers;

/// <summary>
/// Servicio de ayuda para encontrar o crear automáticamente GroupSubjects y Partials
/// facilitando la captura directa en las vistas de Calificaciones y Bitácora Cualitativa.
/// </summary>
public static class AcademicHelper
{
    /// <summary>
    /// Obtiene las materias disponibles para un grupo en el ciclo activo.
    /// Si el grupo no tiene materias asignadas, le asigna una materia por defecto.
    /// </summary>
    public static async Task<List<Subject>> GetSubjectsForGroupAsync(Guid cycleId, Guid groupId)
    {
        // With no signed-in user, the assignment is created with Guid.Empty as the teacher.
        var teacherId = App.Services!.Auth.CurrentUser?.Id ?? Guid.Empty;
        // Only non-deleted assignments of this cycle count, so soft-deleted or other-cycle
        // assignments still trigger the auto-creation below.
        var existingGss = (await App.Services!.GroupSubjectService.GetByGroupAsync(groupId))
            .Where(gs => gs.CycleId == cycleId && !gs.IsDeleted)
            .ToList();

        var subjects = (await App.Services!.Subjects.GetAllAsync()).ToList();

        // Auto-crear una materia y grupo-materia por defecto si no existen aún en este ciclo
        if (!existingGss.Any())
        {
            // The first catalog subject is taken whether or not it is Activa; "Materia General" is
            // created only when the catalog is empty.
            var defaultSubject = subjects.FirstOrDefault();
            if (defaultSubject == null)
            {
                defaultSubject = new Subject
                {
                    Id = Guid.NewGuid(),
                    Nombre = "Materia General",
                    Codigo = "GEN01",
                    Activa = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
                await App.Services!.Subjects.CreateAsync(defaultSubject);
                subjects.Add(defaultSubject);
            }

            // If this creation fails, no exception is raised and the method returns an empty list.
            var (success, gs, _) = await App.Services!.GroupSubjectService.CreateAsync(cycleId, groupId, defaultSubject.Id, teacherId);
            if (success && gs != null)
            {
                existingGss.Add(gs);
            }
        }

        var result = new List<Subject>();
        foreach (var gs in existingGss)
        {
            var subject = subjects.FirstOrDefault(s => s.Id == gs.SubjectId);
            // Duplicate assignments of one subject give a single entry, and assignments whose
            // subject is not in the catalog are skipped.
            if (subject != null && !result.Any(r => r.Id == subject.Id))
            {
                result.Add(subject);
            }
        }

        return result.OrderBy(s => s.Nombre).ToList();
    }

    /// <summary>
    /// Busca o crea el GroupSubject correspondiente al Grupo, Materia y Ciclo seleccionados.
    /// También se asegura de crear los 3 parciales académicos por defecto si no existen.
    /// </summary>
    public static async Task<(GroupSubject GroupSubject, List<Partial> Partials)> EnsureGroupSubjectAndPartialsAsync(Guid cycleId, Guid groupId, Guid subjectId)
    {
        var teacherId = App.Services!.Auth.CurrentUser?.Id ?? Guid.Empty;
        var groupSubjects = await App.Services!.GroupSubjectService.GetByGroupAsync(groupId);
        var gs = groupSubjects.FirstOrDefault(g => g.CycleId == cycleId && g.SubjectId == subjectId && !g.IsDeleted);

        if (gs == null)
        {
            var (success, newGs, error) = await App.Services!.GroupSubjectService.CreateAsync(cycleId, groupId, subjectId, teacherId);
            // Throws with the service's own message when there is one, so callers must catch to
            // show it.
            if (!success || newGs == null) throw new InvalidOperationException(error ?? "No se pudo asignar la materia al grupo.");
            gs = newGs;
        }

        // Sorted by Number so callers receive the partials in order 1, 2, 3.
        var partials = (await App.Services!.PartialService.GetByGroupSubjectAsync(gs!.Id)).OrderBy(p => p.Number).ToList();

        // Auto-crear 3 parciales de 2 meses cada uno si no existen
        if (!partials.Any())
        {
            // Runs only when the subject has no partials, so an incomplete set is never topped up.
            // Each window spans two months from today, and each end equals the next start.
            // AddMonths clamps the day, so a start on the 31st ends on the 29th or 28th two months
            // later.
            for (int i = 1; i <= 3; i++)
            {
                var p = await App.Services!.PartialService.CreateAsync(
                    gs.Id,
                    i,
                    $"Parcial {i}",
                    DateTime.Today.AddMonths((i - 1) * 2),
                    DateTime.Today.AddMonths(i * 2)
                );
                partials.Add(p);
            }
        }

        return (gs, partials);
    }

    /// <summary>
    /// Uses the alphabetically first subject, because GetSubjectsForGroupAsync sorts by Nombre. It
    /// may auto-create a subject and partials as a side effect.
    /// </summary>
    public static async Task<(GroupSubject GroupSubject, List<Partial> Partials)> EnsureGroupSubjectAndPartialsAsync(Guid cycleId, Guid groupId)
    {
        var subjects = await GetSubjectsForGroupAsync(cycleId, groupId);
        var firstSubjectId = (subjects.FirstOrDefault() ?? throw new InvalidOperationException("El grupo no tiene materias asignadas.")).Id;
        return await EnsureGroupSubjectAndPartialsAsync(cycleId, groupId, firstSubjectId);
    }

    /// <summary>
    /// Obtiene la lista de estudiantes activos inscritos en un grupo.
    /// </summary>
    public static async Task<List<Student>> GetActiveStudentsAsync(Guid groupId)
    {
        // Only enrollments with status Activo count. Each student is then loaded one by one, and
        // ids with no student are skipped.
        var enrollments = (await App.Services!.EnrollmentService.GetByGroupAsync(groupId))
            .Where(e => e.Status == EnrollmentStatus.Activo)
            .ToList();

        var students = new List<Student>();
        foreach (var e in enrollments)
        {
            var s = await App.Services!.StudentService.GetByIdAsync(e.StudentId);
            if (s != null) students.Add(s);
        }

        // Ordered by first surname, then given name, for class lists.
        return students.OrderBy(s => s.ApellidoPaterno).ThenBy(s => s.Nombre).ToList();
    }

    /// <summary>
    /// Reúne los datos de un alumno en un parcial, como el libro de calificaciones, y calcula su calificación.
    /// </summary>
    public static async Task<PartialGradeResult> CalculatePartialAsync(EvaluationConfiguration config, Guid studentId, Partial partial)
    {
        // Exam grades are fetched only when that exam exists; otherwise null is passed for both
        // the exam and its grade.
        var services = App.Services!;
        var internalExam = await services.Exams.GetInternalExamByPartialAsync(partial.Id);
        var deptExam = await services.Exams.GetDepartmentalExamByPartialAsync(partial.Id);

        // The arguments are awaited one after another in the order written, not in parallel.
        return GradeCalculationEngine.CalculatePartial(
            studentId, partial.Id, config,
            await services.Attendance.GetRecordsByStudentAndPartialAsync(studentId, partial.Id),
            await services.Activities.GetByPartialAsync(partial.Id),
            await services.Activities.GetGradesByStudentAndPartialAsync(studentId, partial.Id),
            await services.Participation.GetByStudentAndPartialAsync(studentId, partial.Id),
            await services.Discipline.GetByStudentAndPartialAsync(studentId, partial.Id),
            internalExam, internalExam != null ? await services.Exams.GetInternalGradeAsync(internalExam.Id, studentId) : null,
            deptExam, deptExam != null ? await services.Exams.GetDepartmentalGradeAsync(deptExam.Id, studentId) : null,
            await services.RecoveryService.GetPartialRecoveryAsync(partial.Id, studentId));
    }
}
