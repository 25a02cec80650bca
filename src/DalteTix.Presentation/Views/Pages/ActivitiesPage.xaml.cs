/*
 * Drives a WPF page where the user picks a group, a subject and a partial in turn, then creates
 * activities and enters one grade per student. Selection flows down a chain: loading fills the
 * group box, and each handler fills the next combo box and selects its first item so that the next
 * level loads, ending with one editable row per active student. The active cycle, the partial list
 * and the row collection live in fields shared by these handlers. Saving first checks every typed
 * grade, then sends each row's clamped score, or null for a blank cell, to the activity service
 * one at a time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;
using DalteTix.Presentation;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// ActivitiesPage = Captura de actividades y sus calificaciones por parcial.
/// </summary>
public partial class ActivitiesPage : Page
{
    /// <summary>
    /// Set once on load and left null when no cycle is active, in which case the group and subject
    /// handlers do nothing.
    /// </summary>
    private SchoolCycle? _activeCycle = null;
    private GroupSubject? _currentGroupSubject = null;
    /// <summary>
    /// Partials of the current group and subject, replaced whenever the subject changes and used as
    /// the partial box's items.
    /// </summary>
    private List<Partial> _partials = new();
    /// <summary>
    /// Rows shown in the grade grid, replaced by a new collection for each loaded activity; the
    /// save handler reads CalificacionTexto from these same row objects.
    /// </summary>
    private ObservableCollection<ActivityGradeRowDto> _rows = new();

    public ActivitiesPage()
    {
        InitializeComponent();
        // The first load runs when the page is loaded and starts the group, subject, partial and
        // activity chain.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadCycleAndGroupsAsync();
    }

    private async Task LoadCycleAndGroupsAsync()
    {
        try
        {
            _activeCycle = await App.Services.SchoolCycleService.GetActiveAsync();
            // With no active cycle the method stops here, so the group box stays empty and none of
            // the later handlers find a selection.
            if (_activeCycle is null)
            {
                TxtStatus.Text = "⚠️ No hay un ciclo escolar activo. Ve a Configuración para activarlo.";
                return;
            }

            // Cargar grupos del ciclo activo
            var groups = (await App.Services.GroupService.GetByCycleAsync(_activeCycle.Id)).ToList();
            
            // Items are Group objects, and the handlers read SelectedItem as Group; the display
            // and value paths only affect the shown text and SelectedValue.
            CboGrupos.ItemsSource = groups;
            CboGrupos.DisplayMemberPath = "Nombre";
            CboGrupos.SelectedValuePath = "Id";
            
            if (groups.Any())
            {
                // Selecting the first group hands off to the group selection handler, which loads
                // that group's subjects.
                CboGrupos.SelectedIndex = 0;
            }
            else
            {
                TxtStatus.Text = "No hay grupos en este ciclo. Ve a 'Mis grupos' para crear uno.";
            }
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al cargar grupos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnGrupoChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGrupo = CboGrupos.SelectedItem as Group;
        // Both checks are needed because the box can report no selection, for example while its
        // items are being replaced.
        if (selectedGrupo is not null && _activeCycle is not null)
        {
            try
            {
                var subjects = await AcademicHelper.GetSubjectsForGroupAsync(_activeCycle.Id, selectedGrupo.Id);
                
                CboMaterias.ItemsSource = subjects;
                CboMaterias.DisplayMemberPath = "Nombre";
                CboMaterias.SelectedValuePath = "Id";
                
                if (subjects.Any())
                {
                    CboMaterias.SelectedIndex = 0;
                }
                else
                {
                    // With no subjects, only the partial box is cleared here.
                    CboParciales.ItemsSource = null;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error al cargar materias del grupo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void OnMateriaChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGrupo = CboGrupos.SelectedItem as Group;
        if (selectedGrupo is null) return;
        var selectedMateria = CboMaterias.SelectedItem as Subject;

        if (selectedMateria is not null && _activeCycle is not null)
        {
            try
            {
                // The helper returns the group-subject pair and its partials as a tuple; the
                // partials become this page's list and the partial box's items.
                var (gs, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(_activeCycle.Id, selectedGrupo.Id, selectedMateria.Id);
                _currentGroupSubject = gs;
                _partials = partials;
                
                CboParciales.ItemsSource = _partials;
                CboParciales.DisplayMemberPath = "Name";
                CboParciales.SelectedValuePath = "Id";
                
                if (_partials.Any())
                {
                    // Selecting the first partial leads to the partial handler, which loads that
                    // partial's activities.
                    CboParciales.SelectedIndex = 0;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error al preparar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void OnParcialChanged(object sender, SelectionChangedEventArgs e)
    {
        await LoadActivitiesAsync();
    }

    private async Task LoadActivitiesAsync()
    {
        var selectedParcial = CboParciales.SelectedItem as Partial;
        // Nothing loads until a partial is selected; this also guards the reload that follows
        // creating an activity.
        if (selectedParcial is null) return;

        try
        {
            var activities = (await App.Services.ActivityService.GetByPartialAsync(selectedParcial.Id)).ToList();
            
            CboActividades.ItemsSource = activities;
            CboActividades.DisplayMemberPath = "Name";
            CboActividades.SelectedValuePath = "Id";
            
            if (activities.Any())
            {
                // Picking the first activity triggers the activity handler, which builds the grade
                // rows.
                CboActividades.SelectedIndex = 0;
            }
            else
            {
                CboActividades.ItemsSource = null;
                // Clearing the existing collection empties the grid, because the grid is bound to
                // this same object from the last grade load.
                _rows.Clear();
                TxtStatus.Text = "No hay actividades registradas en este parcial. Escribe un nombre arriba y pulsa '➕ Crear Actividad'.";
            }
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al cargar actividades: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnActividadChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGrupo = CboGrupos.SelectedItem as Group;
        if (selectedGrupo is null) return;
        var selectedActivity = CboActividades.SelectedItem as Activity;

        if (selectedActivity is not null)
        {
            // The group id is read from the group box at this moment, while the activity supplies
            // its id, name and maximum for the status line.
            await LoadGradesForActivityAsync(selectedGrupo.Id, selectedActivity);
        }
    }

    private async Task LoadGradesForActivityAsync(System.Guid groupId, Activity activity)
    {
        try
        {
            var students = await AcademicHelper.GetActiveStudentsAsync(groupId);
            // ToDictionary throws on a repeated StudentId; the catch below reports that as a load
            // error, and the grid keeps its previous rows because _rows has not yet been replaced.
            var existingGrades = (await App.Services.Activities.GetGradesByActivityAsync(activity.Id))
                .ToDictionary(g => g.StudentId);
            
            _rows = new ObservableCollection<ActivityGradeRowDto>();
            foreach (var st in students)
            {
                var row = new ActivityGradeRowDto
                {
                    StudentId = st.Id,
                    Matricula = st.Matricula,
                    NombreCompleto = st.NombreCompleto
                };
                
                // A student with no grade record, or with a record whose score is null, gets an
                // empty cell.
                if (existingGrades.TryGetValue(st.Id, out var grade) && grade.Score.HasValue)
                {
                    // One decimal in invariant culture, so 8.5 shows as "8.5" and 10 as "10.0",
                    // both of which TryParseScore reads back unchanged.
                    row.CalificacionTexto = grade.Score.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    row.CalificacionTexto = "";
                }
                _rows.Add(row);
            }
            
            // The grid gets the new collection; LoadActivitiesAsync later clears this same object
            // when a partial has no activities.
            GridCalificaciones.ItemsSource = _rows;
            TxtStatus.Text = $"{_rows.Count} alumnos listos para calificar '{activity.Name}' (Máx: {activity.MaxScore}).";
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al cargar alumnos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnNewActivity(object sender, RoutedEventArgs e)
    {
        var selectedParcial = CboParciales.SelectedItem as Partial;
        if (selectedParcial is null)
        {
            MessageBox.Show("Por favor selecciona un parcial primero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var nombre = TxtNombreActividad.Text.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            MessageBox.Show("Por favor escribe el nombre de la actividad (ej. Tarea 1, Práctica 2).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNombreActividad.Focus();
            return;
        }

        // A blank maximum falls back to 10, because TryParseScore fails on empty text and the else
        // branch rejects only non-blank input; "8,5" gives 8.5.
        decimal maxScore = 10m;
        if (TryParseScore(TxtPuntajeMax.Text, out var parsedMax))
        {
            maxScore = parsedMax;
        }
        else if (!string.IsNullOrWhiteSpace(TxtPuntajeMax.Text))
        {
            MessageBox.Show("El puntaje máximo no es un número válido (ej. 10 o 8,5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var result = await App.Services.ActivityService.CreateAsync(selectedParcial.Id, nombre, maxScore);

            if (!result.Success || result.Activity is null)
            {
                MessageBox.Show($"Error: {result.Error}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            TxtNombreActividad.Text = "";
            // Reloading selects the first activity; the new one is then selected by id, which
            // moves the selection to it when it is not already first and so reloads the grid for
            // it.
            await LoadActivitiesAsync();
            CboActividades.SelectedValue = result.Activity.Id;
            
            MessageBox.Show($"Actividad '{nombre}' creada exitosamente.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al crear actividad: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnSaveGrades(object sender, RoutedEventArgs e)
    {
        var selectedActivity = CboActividades.SelectedItem as Activity;
        if (selectedActivity is null)
        {
            MessageBox.Show("Por favor selecciona una actividad.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every row is checked before anything is sent, so one bad cell blocks the whole save;
        // blank cells pass and count as no grade.
        var invalid = _rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CalificacionTexto) && !TryParseScore(r.CalificacionTexto, out _));
        if (invalid is not null)
        {
            MessageBox.Show($"La calificación de {invalid.NombreCompleto} no es un número válido. No se guardó ninguna calificación.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The button stays disabled while the sequential saves run and is re-enabled in finally,
        // whatever the outcome.
        BtnSave.IsEnabled = false;
        try
        {
            int saved = 0;
            foreach (var r in _rows)
            {
                decimal? score = null;
                if (!string.IsNullOrWhiteSpace(r.CalificacionTexto) && TryParseScore(r.CalificacionTexto, out var val))
                {
                    // The score is clamped into 0..MaxScore: with a maximum of 10, 12 becomes 10
                    // and -3 becomes 0.
                    score = System.Math.Min(selectedActivity.MaxScore, System.Math.Max(0, val));
                }
                
                // Rows with a blank cell send null and every row is sent, so saved equals the row
                // count; a failure partway stops the loop without undoing the calls already made.
                await App.Services.ActivityService.SetGradeAsync(selectedActivity.Id, r.StudentId, score);
                saved++;
            }
            
            TxtStatus.Text = $"✅ Calificaciones de '{selectedActivity.Name}' guardadas correctamente ({saved} alumnos).";
            MessageBox.Show($"Se guardaron las calificaciones de {saved} alumnos para '{selectedActivity.Name}'.", "Calificaciones Guardadas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al guardar calificaciones: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnSave.IsEnabled = true;
        }
    }

    // Acepta la coma como separador decimal ("8,5"), como se escribe en español.
    private static bool TryParseScore(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
}
