/*
 * Shows one student's grade for each partial in a group subject, and lets the user apply a
 * recovery grade to a single partial or to the whole course. LoadPartialsAsync uses the group
 * subject's evaluation config to compute a result for each partial through AcademicHelper. It then
 * derives the final grade with GradeCalculationEngine and stores it in _finalCalculated. The
 * course recovery handler passes that stored value to the service, so it reflects the most recent
 * successful load. Both recovery handlers read the grade through TryReadGrade and report through
 * ShowRecoveryResultAsync, which reloads after a success.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Application.Calculation;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// Grid row that pairs a partial with its computed result. Both properties must be set before
/// binding, because the display properties dereference them.
/// </summary>
public class PartialGradeRow
{
    public Partial Partial { get; set; } = null!;
    public PartialGradeResult Result { get; set; } = null!;
    public string Nombre => Partial.Name;
    /// <summary>
    /// Rounded by the engine and then formatted with one decimal.
    /// </summary>
    public string CalculadaDisplay => GradeCalculationEngine.Round(Result.CalculatedGrade).ToString("F1");
    /// <summary>
    /// Shows the effective grade, with " ®" appended when the result includes a recovery.
    /// </summary>
    public string EfectivaDisplay => GradeCalculationEngine.Round(Result.EffectiveGrade).ToString("F1") + (Result.HasRecovery ? " ®" : "");
}

public partial class PartialDetailPage : Page
{
    private readonly Guid _studentId;
    private readonly Guid _groupSubjectId;
    /// <summary>
    /// Stays at its default of 0 until a load with an evaluation config completes. Course recovery
    /// sends this value as the current final grade.
    /// </summary>
    private decimal _finalCalculated;

    public PartialDetailPage(Guid studentId, Guid groupSubjectId)
    {
        _studentId = studentId;
        _groupSubjectId = groupSubjectId;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var st = await App.Services.Students.GetByIdAsync(_studentId);
        if (st is not null)
            TxtStudentName.Text = $"{st.NombreCompleto} — {st.Matricula}";
        await LoadPartialsAsync();
    }

    private async Task LoadPartialsAsync()
    {
        var config = await App.Services.EvaluationConfigService.GetByGroupSubjectAsync(_groupSubjectId);
        // Without an evaluation config, the grid, the final text and _finalCalculated all keep
        // their previous values.
        if (config is null) return;

        var rows = new List<PartialGradeRow>();
        // Partials are ordered by Number, and each result is awaited in turn before the next
        // partial is processed.
        foreach (var partial in (await App.Services.PartialService.GetByGroupSubjectAsync(_groupSubjectId)).OrderBy(p => p.Number))
            rows.Add(new PartialGradeRow { Partial = partial, Result = await AcademicHelper.CalculatePartialAsync(config, _studentId, partial) });
        GridParciales.ItemsSource = rows;
        // The final grade is derived from the results of every partial row built above.
        _finalCalculated = GradeCalculationEngine.CalculateFinal(rows.Select(r => r.Result));
        TxtFinal.Text = $"Calificación final calculada: {GradeCalculationEngine.Round(_finalCalculated).ToString("F1")}";
    }

    private async void OnApplyRecovery(object sender, RoutedEventArgs e)
    {
        // A partial recovery needs a selected row. Without one, the user is warned and nothing is
        // sent.
        if (GridParciales.SelectedItem is not PartialGradeRow row)
        {
            MessageBox.Show("Seleccione un parcial.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryReadGrade(out var grade)) return;

        var (success, error) = await App.Services.RecoveryService.ApplyPartialRecoveryAsync(
            row.Partial.Id, _studentId, row.Result.CalculatedGrade, grade, TxtRazon.Text.Trim());
        await ShowRecoveryResultAsync(success, error, $"Recuperación aplicada en {row.Nombre}.");
    }

    private async void OnApplyCourseRecovery(object sender, RoutedEventArgs e)
    {
        if (!TryReadGrade(out var grade)) return;

        var (success, error) = await App.Services.RecoveryService.ApplyCourseRecoveryAsync(
            _groupSubjectId, _studentId, _finalCalculated, grade, TxtRazon.Text.Trim());
        await ShowRecoveryResultAsync(success, error, "Recuperación de curso aplicada.");
    }

    private bool TryReadGrade(out decimal grade)
    {
        // A comma is turned into a dot and parsed with the invariant culture, so "8,5" and "8.5"
        // both give 8.5. No range is checked here.
        if (decimal.TryParse(TxtCalificacion.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out grade))
            return true;
        MessageBox.Show("Escriba una calificación numérica (ej. 8.5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task ShowRecoveryResultAsync(bool success, string? error, string message)
    {
        if (!success)
        {
            // On failure, the service's error is shown and the inputs are kept so the user can
            // correct them.
            MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show(message, "Recuperación", MessageBoxButton.OK, MessageBoxImage.Information);
        // Inputs are cleared and the grid reloaded, so the ® marks and the final grade reflect the
        // new recovery.
        TxtCalificacion.Text = "";
        TxtRazon.Text = "";
        await LoadPartialsAsync();
    }
}
