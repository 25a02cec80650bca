/*
 * Lets a teacher set a subject's six evaluation weights, enter internal and departmental exam
 * scores per student for a partial, and close or reopen that partial. Selection cascades: the
 * active cycle gives groups, and a group gives subjects. A subject gets or creates its assignment
 * and partials and loads its evaluation configuration into _config, and a partial loads its status
 * and one grade row per active student. Weights are shown as percentages but stored as fractions.
 * Scores are edited as text and parsed only on save, where one bad cell cancels the whole save.
 */
namespace DalteTix.Presentation.Views.Pages;

using System.Globalization;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;
using System.Windows;
using System.Windows.Controls;

public class AssignmentRow
{
    public string GroupName { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string PartialName { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// Holds the scores as text, so a cell can be blank or hold anything while it is edited;
/// OnSaveGrades does the parsing.
/// </summary>
public class ExamGradeRow
{
    public Guid StudentId { get; set; }
    public string Matricula { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public string InternoTexto { get; set; } = "";
    public string DepartamentalTexto { get; set; } = "";
}

/// <summary>
/// EvaluationPage = Pesos de la materia, exámenes interno y departamental del parcial, y cierre del parcial.
/// </summary>
public partial class EvaluationPage : Page
{
    private SchoolCycle? _activeCycle;
    /// <summary>
    /// Configuration of the selected subject. It is null until a subject is prepared, or again when
    /// the group has no subjects, and both saving weights and closing a partial refuse to run while
    /// it is null.
    /// </summary>
    private EvaluationConfiguration? _config;
    /// <summary>
    /// Rows of the current partial, rebuilt as a new list on each partial change and read back by
    /// OnSaveGrades.
    /// </summary>
    private List<ExamGradeRow> _rows = [];

    public EvaluationPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _activeCycle = await App.Services.SchoolCycleService.GetActiveAsync();
            if (_activeCycle is null)
            {
                TxtStatus.Text = "⚠️ No hay un ciclo escolar activo. Ve a Configuración para activarlo.";
                return;
            }

            var groups = (await App.Services.GroupService.GetByCycleAsync(_activeCycle.Id)).ToList();
            CboGrupos.ItemsSource = groups;
            // Selecting the first group raises SelectionChanged, which starts the cascade through
            // subjects and partials.
            if (groups.Any())
                CboGrupos.SelectedIndex = 0;
            else
                TxtStatus.Text = "No hay grupos en este ciclo. Ve a 'Mis grupos' para crear uno.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar grupos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnGrupoChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CboGrupos.SelectedItem is not Group group || _activeCycle is null) return;
        try
        {
            var subjects = await AcademicHelper.GetSubjectsForGroupAsync(_activeCycle.Id, group.Id);
            CboMaterias.ItemsSource = subjects;
            // When there are no subjects the configuration is dropped, so weights and closing
            // can't act on the previous subject.
            if (subjects.Any()) CboMaterias.SelectedIndex = 0;
            else { _config = null; CboParciales.ItemsSource = null; }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar materias del grupo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnMateriaChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CboGrupos.SelectedItem is not Group group || CboMaterias.SelectedItem is not Subject subject || _activeCycle is null) return;
        try
        {
            var (gs, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(_activeCycle.Id, group.Id, subject.Id);
            // The configuration is found through the assignment id, which links this subject in
            // this group to its weights.
            _config = await App.Services.EvaluationConfigService.GetByGroupSubjectAsync(gs.Id);
            // When no configuration exists, the weight boxes keep whatever text they showed
            // before.
            if (_config is not null)
            {
                // Stored fractions are shown as percentages. For example, 0.3 becomes 30.0, which
                // prints as "30", and 0.125 prints as "12.5".
                TxtPesoAsistencia.Text = Format(_config.PesoAsistencia * 100m);
                TxtPesoActividades.Text = Format(_config.PesoActividades * 100m);
                TxtPesoParticipacion.Text = Format(_config.PesoParticipacion * 100m);
                TxtPesoDisciplina.Text = Format(_config.PesoDisciplina * 100m);
                TxtPesoExamenInterno.Text = Format(_config.PesoExamenInterno * 100m);
                TxtPesoExamenDepartamental.Text = Format(_config.PesoExamenDepartamental * 100m);
            }
            CboParciales.ItemsSource = partials;
            if (partials.Any()) CboParciales.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al preparar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints at most two decimals with a dot separator and drops trailing zeros.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a comma or a dot as the decimal separator, so "8,5" becomes "8.5" and parses to 8.5.
    /// Because every comma is turned into a dot, "1,234.5" becomes "1.234.5" and fails.
    /// </summary>
    private static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    // Una celda en blanco no guarda calificación.
    private static bool TryParseScore(string text, out decimal? score)
    {
        // Returns false only for text that is present but not a number. Blank text returns true
        // with a null score.
        score = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!TryParse(text, out var value)) return false;
        score = value;
        return true;
    }

    private async void OnParcialChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CboParciales.SelectedItem is not Partial partial || CboGrupos.SelectedItem is not Group group) return;
        try
        {
            // The status is shown first, so the label matches this partial even if loading the
            // grades fails afterwards.
            await ShowPartialStatusAsync(partial.Id);
            var students = await AcademicHelper.GetActiveStudentsAsync(group.Id);
            var internalExam = await App.Services.ExamService.GetInternalExamAsync(partial.Id);
            var deptExam = await App.Services.ExamService.GetDepartmentalExamAsync(partial.Id);

            _rows = [];
            foreach (var st in students)
            {
                // Makes two lookups per student. When an exam has not been created yet its grade
                // is null, and the cell starts blank.
                var internalGrade = internalExam != null ? await App.Services.Exams.GetInternalGradeAsync(internalExam.Id, st.Id) : null;
                var deptGrade = deptExam != null ? await App.Services.Exams.GetDepartmentalGradeAsync(deptExam.Id, st.Id) : null;
                _rows.Add(new ExamGradeRow
                {
                    StudentId = st.Id, Matricula = st.Matricula, NombreCompleto = st.NombreCompleto,
                    InternoTexto = internalGrade?.Score is decimal i ? Format(i) : "",
                    DepartamentalTexto = deptGrade?.Score is decimal d ? Format(d) : ""
                });
            }

            GridExamenes.ItemsSource = _rows;
            // Reports the row count and each exam's maximum score, or "sin crear" for an exam that
            // does not exist yet.
            TxtStatus.Text = $"{_rows.Count} alumnos. Examen interno: {(internalExam is null ? "sin crear" : "máx. " + Format(internalExam.MaxScore))}; " +
                             $"examen departamental: {(deptExam is null ? "sin crear" : "máx. " + Format(deptExam.MaxScore))}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar exámenes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ShowPartialStatusAsync(Guid partialId)
    {
        var partial = await App.Services.PartialService.GetByIdAsync(partialId);
        TxtEstadoParcial.Text = partial?.Status == PartialStatus.Closed ? "Estado: Cerrado" : "Estado: Abierto";
    }

    private async void OnSaveWeights(object sender, RoutedEventArgs e)
    {
        if (_config is null)
        {
            MessageBox.Show("Por favor selecciona una materia primero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The six boxes are read in a fixed order that must match the assignments below. Any box
        // that doesn't parse stops the method before _config is changed.
        var boxes = new[] { TxtPesoAsistencia, TxtPesoActividades, TxtPesoParticipacion, TxtPesoDisciplina, TxtPesoExamenInterno, TxtPesoExamenDepartamental };
        var weights = new decimal[boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
        {
            if (!TryParse(boxes[i].Text, out weights[i]))
            {
                MessageBox.Show("Escribe los seis pesos como porcentajes (ej. 30).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            // Converts each percentage back to a fraction, so 30 becomes 0.30. _config is changed
            // before UpdateAsync, so if the update reports failure or throws, the in-memory object
            // still holds the new values.
            _config.PesoAsistencia = weights[0] / 100m;
            _config.PesoActividades = weights[1] / 100m;
            _config.PesoParticipacion = weights[2] / 100m;
            _config.PesoDisciplina = weights[3] / 100m;
            _config.PesoExamenInterno = weights[4] / 100m;
            _config.PesoExamenDepartamental = weights[5] / 100m;
            var (success, error) = await App.Services.EvaluationConfigService.UpdateAsync(_config);
            if (!success)
            {
                MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            TxtStatus.Text = "✅ Pesos de la materia guardados.";
            MessageBox.Show("Se guardaron los pesos de la materia.", "Pesos Guardados", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar pesos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnSaveGrades(object sender, RoutedEventArgs e)
    {
        if (CboParciales.SelectedItem is not Partial partial)
        {
            MessageBox.Show("Por favor selecciona un parcial primero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every row is parsed before anything is written, so one invalid cell means no scores are
        // saved.
        var scores = new List<(Guid StudentId, decimal? Internal, decimal? Departmental)>();
        foreach (var r in _rows)
        {
            if (!TryParseScore(r.InternoTexto, out var internalScore) || !TryParseScore(r.DepartamentalTexto, out var deptScore))
            {
                MessageBox.Show($"La calificación de {r.NombreCompleto} no es un número válido. No se guardó ninguna calificación.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            scores.Add((r.StudentId, internalScore, deptScore));
        }

        // A blank maximum defaults to 10, and text that isn't a number cancels the save. The
        // maximum is used only when an exam is created here; existing exams keep their own.
        decimal maxScore = 10m;
        if (TryParse(TxtPuntajeMax.Text, out var parsedMax))
        {
            maxScore = parsedMax;
        }
        else if (!string.IsNullOrWhiteSpace(TxtPuntajeMax.Text))
        {
            MessageBox.Show("El puntaje máximo no es un número válido (ej. 10 o 8,5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        BtnSave.IsEnabled = false;
        try
        {
            // Gets or creates each exam for the partial, named after it. Both exams exist after
            // this step even if every score is blank.
            var internalExam = await App.Services.ExamService.GetInternalExamAsync(partial.Id)
                               ?? await App.Services.ExamService.CreateInternalExamAsync(partial.Id, partial.Name, maxScore);
            var deptExam = await App.Services.ExamService.GetDepartmentalExamAsync(partial.Id)
                           ?? await App.Services.ExamService.CreateDepartmentalExamAsync(partial.Id, partial.Name, maxScore);
            // Blank cells are sent as null scores. Writes go student by student, so an exception
            // partway through leaves the earlier students saved.
            foreach (var (studentId, internalScore, deptScore) in scores)
            {
                await App.Services.ExamService.SetInternalGradeAsync(internalExam.Id, studentId, internalScore);
                await App.Services.ExamService.SetDepartmentalGradeAsync(deptExam.Id, studentId, deptScore);
            }

            TxtStatus.Text = $"✅ Calificaciones de exámenes de {partial.Name} guardadas ({scores.Count} alumnos).";
            MessageBox.Show($"Se guardaron las calificaciones de exámenes de {scores.Count} alumnos.", "Calificaciones Guardadas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar calificaciones: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnSave.IsEnabled = true;
        }
    }

    private async void OnClosePartial(object sender, RoutedEventArgs e)
    {
        // Closing needs the configuration id as well as the partial, so it requires a subject
        // whose configuration was loaded.
        if (CboParciales.SelectedItem is not Partial partial || _config is null)
        {
            MessageBox.Show("Por favor selecciona una materia y un parcial.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await ChangePartialStatusAsync(partial, App.Services.PartialService.CloseAsync(partial.Id, _config.Id), "cerrado");
    }

    private async void OnReopenPartial(object sender, RoutedEventArgs e)
    {
        if (CboParciales.SelectedItem is not Partial partial)
        {
            MessageBox.Show("Por favor selecciona un parcial primero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The reason is trimmed, and it is cleared only after a successful reopen, so a failed
        // attempt keeps it for another try.
        if (await ChangePartialStatusAsync(partial, App.Services.PartialService.ReopenAsync(partial.Id, TxtRazonReapertura.Text.Trim()), "reabierto"))
            TxtRazonReapertura.Text = "";
    }

    /// <summary>
    /// Receives an operation the caller has already started; awaiting it here sends its exceptions
    /// into this catch. The status label is refreshed whether or not the change succeeded, and the
    /// result tells the caller whether it succeeded.
    /// </summary>
    private async Task<bool> ChangePartialStatusAsync(Partial partial, Task<(bool Success, string? ErrorMessage)> change, string done)
    {
        try
        {
            var (success, error) = await change;
            await ShowPartialStatusAsync(partial.Id);
            if (!success)
            {
                MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            TxtStatus.Text = $"✅ {partial.Name} {done}.";
            MessageBox.Show($"{partial.Name} {done}.", "Parcial", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cambiar el estado del parcial: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
