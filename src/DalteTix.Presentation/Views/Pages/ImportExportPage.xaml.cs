/*
 * Drives a WPF page that imports students into a chosen school cycle and group and exports that
 * group's grades to Excel or PDF. Data cascades through the combo boxes: cycles load when the page
 * loads, a chosen cycle fills the groups, and a chosen group fills the student count and the
 * subject list. Import sends the file path kept from the open dialog to the import service along
 * with the cycle and group ids. Both exports first build one row per active student, computing up
 * to three partial grades and a final grade, then hand the rows to the matching export service
 * call. ParticipationGridRow is a plain data row declared alongside the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DalteTix.Application.Calculation;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Services;
using DalteTix.Presentation.Helpers;
using Microsoft.Win32;

namespace DalteTix.Presentation.Views.Pages
{
    public partial class ImportExportPage : Page
    {
        /// <summary>
        /// Set only when the user confirms the open-file dialog, and null until then; a later
        /// cancelled dialog leaves the previous path in place. Import checks again that the file
        /// still exists, because it can be moved or deleted after it was chosen.
        /// </summary>
        private string? _selectedImportFilePath;

        public ImportExportPage()
        {
            InitializeComponent();
            // Loading waits for the Loaded event so the awaited service calls run once the page is
            // shown rather than inside the constructor.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Async void handler: every exception is caught here and shown in a message box, because
        /// nothing awaits this method that could observe a failure.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var cycles = (await App.Services.SchoolCycleService.GetAllAsync()).ToList();
                CboCiclos.ItemsSource = cycles;
                CboCiclos.DisplayMemberPath = "Nombre";

                // Prefers the first cycle flagged Activo and falls back to the first cycle in the
                // list; an empty list leaves nothing selected, and no groups are loaded.
                var activeCycle = cycles.FirstOrDefault(c => c.Activo) ?? cycles.FirstOrDefault();
                if (activeCycle != null)
                {
                    // Assigning SelectedItem raises the combo's SelectionChanged, so the group
                    // list loads without any further user action.
                    CboCiclos.SelectedItem = activeCycle;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar ciclos escolares: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnCicloChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match also filters out a selection that has been cleared to null, for
            // example when the combo's items are replaced.
            if (CboCiclos.SelectedItem is not SchoolCycle cycle)
            {
                return;
            }

            try
            {
                var groups = (await App.Services.GroupService.GetByCycleAsync(cycle.Id)).ToList();
                CboGrupos.ItemsSource = groups;
                CboGrupos.DisplayMemberPath = "Nombre";

                // Selecting index 0 raises the group handler for the first group. With no groups
                // the combo is left without a selection, so the message written here stays
                // visible.
                if (groups.Any())
                {
                    CboGrupos.SelectedIndex = 0;
                }
                else
                {
                    TxtGrupoStats.Text = "No hay grupos registrados en este ciclo.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar grupos: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnGrupoChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CboGrupos.SelectedItem is not Group group)
            {
                return;
            }

            // The cycle may be null here; the student count is still shown, but the subject list
            // is loaded only when a cycle is selected.
            var cycle = CboCiclos.SelectedItem as SchoolCycle;

            try
            {
                // Counts only the students the helper returns as active for this group, which is
                // the same set the grade export iterates.
                var students = await AcademicHelper.GetActiveStudentsAsync(group.Id);
                TxtGrupoStats.Text = $"Grupo: {group.Nombre} ({group.Grado}) — {students.Count} alumno(s) inscritos";

                if (cycle != null)
                {
                    var subjects = await AcademicHelper.GetSubjectsForGroupAsync(cycle.Id, group.Id);
                    CboMaterias.ItemsSource = subjects;
                    CboMaterias.DisplayMemberPath = "Nombre";
                    // SelectedValue then yields the subject's Id, while the export handlers read
                    // SelectedItem to get the Subject object itself.
                    CboMaterias.SelectedValuePath = "Id";

                    if (subjects.Any())
                    {
                        CboMaterias.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the stats fall back to the group name and grade without a count. The
                // subject list is cleared, so a later export runs with no subject and is labelled
                // "General".
                TxtGrupoStats.Text = $"Grupo: {group.Nombre} ({group.Grado})";
                CboMaterias.ItemsSource = null;
                MessageBox.Show($"Error al cargar alumnos y materias del grupo: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnMateriaChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnSeleccionarArchivo(object sender, RoutedEventArgs e)
        {
            // The first filter entry groups the xlsx, csv and xls extensions together, and the
            // last entry accepts any file. Whether the content can be read is left to the import
            // service.
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo de alumnos",
                Filter = "Archivos de datos (*.xlsx;*.csv;*.xls)|*.xlsx;*.csv;*.xls|" +
                         "Hojas de cálculo Excel (*.xlsx)|*.xlsx|Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed
            // choice. Cancel or close returns false.
            if (dialog.ShowDialog() == true)
            {
                _selectedImportFilePath = dialog.FileName;
                TxtRutaArchivo.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Validates the cycle, group and file, runs the import service, shows the imported and
        /// total row counts plus any per-row errors, and then refreshes the group's student count.
        /// </summary>
        private async void OnImportarAlumnos(object sender, RoutedEventArgs e)
        {
            var cycle = CboCiclos.SelectedItem as SchoolCycle;
            var group = CboGrupos.SelectedItem as Group;

            if (cycle == null || group == null)
            {
                MessageBox.Show("Seleccione un ciclo y un grupo antes de importar.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blank or whitespace paths and files that no longer exist on disk both stop here
            // before any service call is made.
            if (string.IsNullOrWhiteSpace(_selectedImportFilePath) || !File.Exists(_selectedImportFilePath))
            {
                MessageBox.Show("Seleccione un archivo válido para importar.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The panel is shown and the previous run's log is cleared before the await, so
                // the processing text is visible while the import runs.
                PanelResultadoImport.Visibility = Visibility.Visible;
                TxtImportResumen.Text = "Procesando importación de alumnos...";
                TxtImportLog.Text = "";

                var result = await App.Services.ImportExport.ImportStudentsAsync(_selectedImportFilePath, cycle.Id, group.Id);

                // ImportedCount can be lower than TotalRows, for example 18 of 20; the rows that
                // failed are reported through result.Errors, one per line.
                TxtImportResumen.Text = $"Resultado: {result.ImportedCount} de {result.TotalRows} alumnos importados con éxito.";
                if (result.Errors.Any())
                {
                    TxtImportLog.Text = string.Join(Environment.NewLine, result.Errors);
                }
                else
                {
                    TxtImportLog.Text = "Todos los registros fueron procesados correctamente sin errores.";
                }

                // Refresh stats
                var students = await AcademicHelper.GetActiveStudentsAsync(group.Id);
                // Queries the active students again, so the count shown now includes the students
                // this import just enrolled.
                TxtGrupoStats.Text = $"Grupo: {group.Nombre} ({group.Grado}) — {students.Count} alumno(s) inscritos";

                MessageBox.Show($"Se importaron e inscribieron {result.ImportedCount} alumno(s) en el grupo {group.Nombre}.",
                    "Importación Completa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                PanelResultadoImport.Visibility = Visibility.Visible;
                TxtImportResumen.Text = "Error durante la importación";
                // The log box receives the full exception text, including its stack trace, while
                // the message box shows only the message.
                TxtImportLog.Text = ex.ToString();
                MessageBox.Show($"Ocurrió un error al procesar el archivo: {ex.Message}", "Error de Importación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDescargarPlantilla(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Guardar plantilla de importación",
                Filter = "Hoja de cálculo de Excel (*.xlsx)|*.xlsx",
                FileName = "Plantilla_Alumnos_DalteTix.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Runs synchronously on the UI thread; the success message appears only if
                    // generation did not throw.
                    App.Services.ImportExport.GenerateStudentTemplate(dialog.FileName);
                    MessageBox.Show($"Plantilla generada exitosamente en:\n{dialog.FileName}",
                        "Plantilla Generada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al generar plantilla: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ── Export Grades ────────────────────────────────────────────────────────

        private async Task<List<GradeExportRow>> BuildGradeRowsAsync(SchoolCycle cycle, Group group, Subject? subject = null)
        {
            // A null argument falls back to the subject chosen in the combo. The export handlers
            // pass that same selection, so if no subject is chosen both sources are null and the
            // overload without a subject id is used.
            subject ??= CboMaterias.SelectedItem as Subject;

            List<Partial> partials;
            GroupSubject groupSubject;

            // With a subject, the helper is given its id to resolve the group-subject link and its
            // partials; without one, only the cycle and group ids are passed.
            if (subject != null)
            {
                (groupSubject, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(cycle.Id, group.Id, subject.Id);
            }
            else
            {
                (groupSubject, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(cycle.Id, group.Id);
            }

            // The config can be null. In that case no partial is computed, so every row gets a
            // Final of "—" and an Estado of "Pendiente".
            var config = await App.Services.EvaluationConfigService.GetByGroupSubjectAsync(groupSubject.Id);
            var students = await AcademicHelper.GetActiveStudentsAsync(group.Id);

            var rows = new List<GradeExportRow>();

            foreach (var student in students)
            {
                var row = new GradeExportRow
                {
                    Matricula = student.Matricula,
                    NombreCompleto = student.NombreCompleto
                };

                var partialResults = new List<PartialGradeResult>();

                // Only the first three partials are used, mapped to the P1, P2 and P3 columns; any
                // further partials are ignored. With fewer than three partials, the remaining
                // columns keep their defaults.
                for (int i = 0; i < partials.Count && i < 3; i++)
                {
                    var partial = partials[i];

                    if (config != null)
                    {
                        // These lookups are awaited one after another for each student and each
                        // partial, so the total number of queries grows with students × partials.
                        var attendanceRecords = await App.Services.Attendance.GetRecordsByStudentAndPartialAsync(student.Id, partial.Id);
                        var activities = await App.Services.Activities.GetByPartialAsync(partial.Id);
                        var activityGrades = await App.Services.Activities.GetGradesByStudentAndPartialAsync(student.Id, partial.Id);
                        var participationEvents = await App.Services.Participation.GetByStudentAndPartialAsync(student.Id, partial.Id);
                        var disciplineEvents = await App.Services.Discipline.GetByStudentAndPartialAsync(student.Id, partial.Id);
                        var internalExam = await App.Services.Exams.GetInternalExamByPartialAsync(partial.Id);

                        // An exam grade is looked up only when the partial has that exam.
                        // Otherwise a null exam and a null grade are both passed to the engine.
                        InternalExamGrade? internalGrade = null;
                        if (internalExam != null)
                        {
                            internalGrade = await App.Services.Exams.GetInternalGradeAsync(internalExam.Id, student.Id);
                        }

                        var deptExam = await App.Services.Exams.GetDepartmentalExamByPartialAsync(partial.Id);
                        DepartmentalExamGrade? deptGrade = null;
                        if (deptExam != null)
                        {
                            deptGrade = await App.Services.Exams.GetDepartmentalGradeAsync(deptExam.Id, student.Id);
                        }

                        var recovery = await App.Services.RecoveryService.GetPartialRecoveryAsync(partial.Id, student.Id);

                        var result = GradeCalculationEngine.CalculatePartial(
                            student.Id,
                            partial.Id,
                            config,
                            attendanceRecords,
                            activities,
                            activityGrades,
                            participationEvents,
                            disciplineEvents,
                            internalExam,
                            internalGrade,
                            deptExam,
                            deptGrade,
                            recovery);

                        partialResults.Add(result);

                        // Using InvariantCulture keeps a dot as the decimal separator whatever the
                        // Windows locale is, so a grade of 8 is written as "8.0".
                        var partialGradeStr = result.EffectiveGrade.ToString("F1", CultureInfo.InvariantCulture);
                        if (i == 0) row.P1 = partialGradeStr;
                        else if (i == 1) row.P2 = partialGradeStr;
                        else if (i == 2) row.P3 = partialGradeStr;
                    }
                }

                if (partialResults.Any())
                {
                    // The final grade is the engine's combination of the computed partials,
                    // rounded by the engine before the pass check. Because the threshold is
                    // inclusive, 6.0 gives "Aprobado" and 5.9 gives "Reprobado".
                    var finalGrade = GradeCalculationEngine.Round(GradeCalculationEngine.CalculateFinal(partialResults));
                    row.Final = finalGrade.ToString("F1", CultureInfo.InvariantCulture);
                    row.Estado = finalGrade >= 6.0m ? "Aprobado" : "Reprobado";
                }
                else
                {
                    // This branch is reached when there is no evaluation config or the
                    // group-subject has no partials.
                    row.Final = "—";
                    row.Estado = "Pendiente";
                }

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Validates the selection, asks for a save path, builds the grade rows only after the path
        /// is confirmed, writes the workbook, and offers to open the file.
        /// </summary>
        private async void OnExportarXlsx(object sender, RoutedEventArgs e)
        {
            var cycle = CboCiclos.SelectedItem as SchoolCycle;
            var group = CboGrupos.SelectedItem as Group;
            var subject = CboMaterias.SelectedItem as Subject;

            if (cycle == null || group == null)
            {
                MessageBox.Show("Seleccione un ciclo y un grupo para exportar.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // "General" stands in for the subject name in both the suggested file name and the
            // sheet label when no subject is selected.
            var materiaNombre = subject?.Nombre ?? "General";

            // The suggested name embeds today's date as yyyyMMdd, so an export of group A in
            // Matemáticas on the same day always proposes the same name.
            var dialog = new SaveFileDialog
            {
                Title = "Exportar calificaciones a Excel",
                Filter = "Hoja de cálculo de Excel (*.xlsx)|*.xlsx",
                FileName = $"Calificaciones_{group.Nombre}_{materiaNombre}_{DateTime.Now:yyyyMMdd}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    TxtExportStatus.Text = "Generando archivo Excel de calificaciones...";

                    var rows = await BuildGradeRowsAsync(cycle, group, subject);
                    var grupoMateriaLabel = $"{group.Nombre} - {materiaNombre}";

                    App.Services.ImportExport.ExportGradesToExcel(dialog.FileName, grupoMateriaLabel, cycle.Nombre, rows);

                    TxtExportStatus.Text = $"Exportación a Excel completada exitosamente:\n{dialog.FileName}";

                    var result = MessageBox.Show($"El archivo Excel fue generado correctamente con {rows.Count} alumnos.\n\n¿Desea abrir el archivo ahora?",
                        "Exportación Exitosa", MessageBoxButton.YesNo, MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        // UseShellExecute must be true so the file opens in the application
                        // associated with its extension instead of being started as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    TxtExportStatus.Text = $"Error al exportar: {ex.Message}";
                    MessageBox.Show($"Error al exportar a Excel: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the Excel export; only the dialog text, the file extension and
        /// the service call that writes the document differ.
        /// </summary>
        private async void OnExportarPdf(object sender, RoutedEventArgs e)
        {
            var cycle = CboCiclos.SelectedItem as SchoolCycle;
            var group = CboGrupos.SelectedItem as Group;
            var subject = CboMaterias.SelectedItem as Subject;

            if (cycle == null || group == null)
            {
                MessageBox.Show("Seleccione un ciclo y un grupo para exportar.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var materiaNombre = subject?.Nombre ?? "General";

            var dialog = new SaveFileDialog
            {
                Title = "Exportar reporte oficial a PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = $"ReporteOficial_{group.Nombre}_{materiaNombre}_{DateTime.Now:yyyyMMdd}.pdf"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    TxtExportStatus.Text = "Generando documento PDF oficial con QuestPDF...";

                    var rows = await BuildGradeRowsAsync(cycle, group, subject);
                    var grupoMateriaLabel = $"{group.Nombre} - {materiaNombre}";

                    App.Services.ImportExport.ExportGradesToPdf(dialog.FileName, grupoMateriaLabel, cycle.Nombre, rows);

                    TxtExportStatus.Text = $"Reporte PDF generado exitosamente:\n{dialog.FileName}";

                    var result = MessageBox.Show($"El documento PDF fue generado correctamente con {rows.Count} alumnos.\n\n¿Desea abrir el reporte ahora?",
                        "Exportación Exitosa", MessageBoxButton.YesNo, MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    TxtExportStatus.Text = $"Error al exportar: {ex.Message}";
                    MessageBox.Show($"Error al exportar a PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    /// <summary>
    /// A flat row of participation data with non-null string defaults, so every property except
    /// Observacion starts with a value; Observacion is nullable and may stay empty.
    /// </summary>
    public class ParticipationGridRow
    {
        public string Matricula { get; set; } = "";
        public string NombreAlumno { get; set; } = "";
        public DateTime Fecha { get; set; }
        public string Concepto { get; set; } = "";
        public decimal Puntos { get; set; }
        public string? Observacion { get; set; }
    }
}
