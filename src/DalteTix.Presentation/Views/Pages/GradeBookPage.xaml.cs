/*
 * Builds a live grade book for one group and subject. Three cascading combo boxes pick a cycle,
 * then a group, then a subject, and each choice fills the next list. Once a subject is chosen, the
 * page gathers attendance, activities, participation, discipline, exams and recovery data for each
 * active enrollment whose student is found, partial by partial. It passes that data to
 * GradeCalculationEngine, which returns the per-partial and final grades shown in the grid.
 * Double-clicking a row opens that student's partial detail, and export moves to the import/export
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalteTix.Application.Calculation;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>Libro de calificaciones — matriz Alumno × Parcial × Materia con cálculos en vivo.</summary>
public partial class GradeBookPage : Page
{
    public GradeBookPage()
    {
        InitializeComponent();
        // Cycles are fetched on Loaded rather than in the constructor because the fetch is
        // awaited.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var ciclos = await App.Services.SchoolCycleService.GetAllAsync();
        CboCiclo.ItemsSource = ciclos;
        CboCiclo.DisplayMemberPath = "Nombre";
        // The active cycle is preselected; if no cycle is Activo, nothing is selected and the user
        // must pick one.
        CboCiclo.SelectedItem = ciclos.FirstOrDefault(c => c.Activo);
    }

    /// <summary>
    /// One handler serves all three combo boxes and branches on the sender; the cycle and group
    /// levels only fill the next list, and only a subject change loads grades.
    /// </summary>
    private async void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender == CboCiclo)
        {
            if (CboCiclo.SelectedItem is not SchoolCycle ciclo) return;
            var grupos = await App.Services.GroupService.GetByCycleAsync(ciclo.Id);
            CboGroup.ItemsSource = grupos;
            CboGroup.DisplayMemberPath = "Nombre";
        }
        else if (sender == CboGroup)
        {
            // Returns early unless both a group and a cycle are selected.
            if (CboGroup.SelectedItem is not Group grupo || CboCiclo.SelectedItem is not SchoolCycle ciclo) return;
            var gss = await App.Services.GroupSubjectService.GetByGroupAsync(grupo.Id);
            var subjects = await App.Services.Subjects.GetAllAsync();
            // Each group-subject link is matched to its Subject by id in the full subject list;
            // links whose SubjectId matches no subject give null and are dropped.
            var materias = gss.Select(gs => subjects.FirstOrDefault(s => s.Id == gs.SubjectId))
                              .Where(s => s != null).ToList();
            CboSubject.ItemsSource = materias;
            CboSubject.DisplayMemberPath = "Nombre";
        }
        else if (sender == CboSubject)
        {
            await LoadGradesAsync();
        }
    }

    private async Task LoadGradesAsync()
    {
        var group   = CboGroup.SelectedItem as Group;
        var subject = CboSubject.SelectedItem as Subject;
        var ciclo   = CboCiclo.SelectedItem as SchoolCycle;
        // If any of the three selections is missing, the grid keeps its current rows.
        if (group == null || subject == null || ciclo == null) return;

        // Buscar GroupSubject
        var gss = await App.Services.GroupSubjectService.GetByGroupAsync(group.Id);
        // This group-subject link is the key for the evaluation config, the partials and the
        // course recovery used below.
        var gs  = gss.FirstOrDefault(g => g.SubjectId == subject.Id);
        if (gs == null) return;

        // Configuración de evaluación
        var config   = await App.Services.EvaluationConfigService.GetByGroupSubjectAsync(gs.Id);

        // Parciales (a través de PartialService.GetByGroupSubjectAsync)
        var partials = (await App.Services.PartialService.GetByGroupSubjectAsync(gs.Id))
                       .OrderBy(p => p.Number).ToList();

        // Alumnos inscritos
        var enrollments = (await App.Services.EnrollmentService.GetByGroupAsync(group.Id))
                         .Where(e => e.Status == EnrollmentStatus.Activo).ToList();

        var rows = new List<GradeBookRow>();

        foreach (var enr in enrollments)
        {
            var student = await App.Services.Students.GetByIdAsync(enr.StudentId);
            if (student == null) continue;

            var row = new GradeBookRow
            {
                StudentId     = student.Id,
                GroupSubjectId = gs.Id,
                Matricula     = student.Matricula,
                NombreCompleto = student.NombreCompleto
            };

            var partialGrades = new List<PartialGradeResult>();

            // Only the first three partials by Number are calculated, one for each display column
            // P1 to P3; any further partials are neither shown nor part of the final.
            for (int i = 0; i < partials.Count && i < 3; i++)
            {
                var partial = partials[i];
                // With no evaluation config every partial is skipped, partialGrades stays empty,
                // and the row shows only matricula and name.
                if (config == null) continue;

                // Recopilar todos los datos necesarios
                var attendanceRecords = await App.Services.Attendance.GetRecordsByStudentAndPartialAsync(student.Id, partial.Id);
                var activities        = await App.Services.Activities.GetByPartialAsync(partial.Id);
                var activityGrades    = await App.Services.Activities.GetGradesByStudentAndPartialAsync(student.Id, partial.Id);
                var participation     = await App.Services.Participation.GetByStudentAndPartialAsync(student.Id, partial.Id);
                var discipline        = await App.Services.Discipline.GetByStudentAndPartialAsync(student.Id, partial.Id);

                // Exámenes
                var internalExam   = await App.Services.Exams.GetInternalExamByPartialAsync(partial.Id);
                // An exam grade is looked up only when the partial has that exam; otherwise the
                // engine receives null for both exam and grade.
                var internalGrade  = internalExam != null
                    ? await App.Services.Exams.GetInternalGradeAsync(internalExam.Id, student.Id)
                    : null;
                var deptExam       = await App.Services.Exams.GetDepartmentalExamByPartialAsync(partial.Id);
                var deptGrade      = deptExam != null
                    ? await App.Services.Exams.GetDepartmentalGradeAsync(deptExam.Id, student.Id)
                    : null;

                // Recuperación
                var recovery = await App.Services.RecoveryService
                    .GetPartialRecoveryAsync(partial.Id, student.Id);

                // Calcular con motor
                var result = GradeCalculationEngine.CalculatePartial(
                    student.Id, partial.Id, config,
                    attendanceRecords, activities, activityGrades,
                    participation, discipline,
                    internalExam, internalGrade,
                    deptExam, deptGrade,
                    recovery);

                partialGrades.Add(result);

                // The cell shows the rounded effective grade with one decimal; for example, if
                // Round returns 7.5, the cell reads "7.5", or "7.5 ®" when a recovery was applied.
                var display = GradeCalculationEngine.Round(result.EffectiveGrade).ToString("F1");
                if (result.HasRecovery) display += " ®";
                if (i == 0) row.P1Display = display;
                if (i == 1) row.P2Display = display;
                if (i == 2) row.P3Display = display;
            }

            // Calificación final
            if (partialGrades.Any())
            {
                var finalCalc    = GradeCalculationEngine.CalculateFinal(partialGrades);
                var courseRec    = await App.Services.RecoveryService
                    .GetCourseRecoveryAsync(gs.Id, student.Id);
                // A course recovery, when present, replaces the grade computed from the partials.
                var finalEff     = courseRec?.EffectiveGrade ?? finalCalc;

                row.FinalDisplay = GradeCalculationEngine.Round(finalEff).ToString("F1");
                if (courseRec != null) row.FinalDisplay += " ®";
                row.FinalEffective = finalEff;
                // The comparison is inclusive, so a final of exactly 6.0 against a threshold of
                // 6.0 is Aprobado.
                row.Status = finalEff >= (config?.UmbralAprobacion ?? 6.0m) ? "Aprobado" : "Reprobado";
            }

            rows.Add(row);
        }

        // The grid gets the complete list in one assignment, after every student has been
        // processed.
        GridGrades.ItemsSource = rows;
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridGrades.SelectedItem is GradeBookRow row)
        {
            // NavigationService is null when the page is not hosted in a navigation container, and
            // then the double-click does nothing.
            NavigationService?.Navigate(new PartialDetailPage(row.StudentId, row.GroupSubjectId));
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ImportExportPage());
    }
}
