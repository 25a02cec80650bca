/*
 * Lets a teacher log participation points and disciplinary incidents for students in a partial of
 * the active school cycle, and define new incident types with a default penalty. Loading runs as a
 * cascade through the selection handlers. Selecting a group loads its active students and
 * subjects, selecting a subject obtains its partials, and selecting a partial loads both logs into
 * two grids. Each add handler validates its inputs, saves through a service, clears its text boxes
 * and reloads the log.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// Display row for the discipline grid. The event's student id is replaced by the enrollment number
/// and full name, and the event type id by the type's name.
/// </summary>
public class DisciplineGridRow
{
    public string Matricula { get; set; } = "";
    public string NombreAlumno { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal Penalidad { get; set; }
    public string? Observacion { get; set; }
}

/// <summary>
/// DisciplinePage = Bitácora cualitativa: participación y disciplina de los alumnos por parcial.
/// </summary>
public partial class DisciplinePage : Page
{
    private SchoolCycle? _activeCycle;
    /// <summary>
    /// Cached incident types. They are the type combo's source and are also used by LoadEventsAsync
    /// to resolve type names, which is why OnLoaded fills this list before anything else.
    /// </summary>
    private List<DisciplineEventType> _eventTypes = [];

    public DisciplinePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadEventTypesAsync();
            _activeCycle = await App.Services.SchoolCycleService.GetActiveAsync();
            // Without an active cycle, the group combo is never filled, so none of the later
            // cascade steps can run.
            if (_activeCycle is null)
            {
                TxtStatus.Text = "⚠️ No hay un ciclo escolar activo. Ve a Configuración para activarlo.";
                return;
            }

            var groups = (await App.Services.GroupService.GetByCycleAsync(_activeCycle.Id)).ToList();
            CboGrupos.ItemsSource = groups;
            // Selecting the first group starts the cascade without user action. With no groups, a
            // hint is shown instead.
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

    private async Task LoadEventTypesAsync()
    {
        _eventTypes = (await App.Services.DisciplineService.GetEventTypesAsync()).ToList();
        CboTipos.ItemsSource = _eventTypes;
    }

    private async void OnGrupoChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler needs both a selected group and the cycle captured in OnLoaded; if either is
        // missing, it simply returns.
        if (CboGrupos.SelectedItem is not Group group || _activeCycle is null) return;
        try
        {
            CboAlumnos.ItemsSource = await AcademicHelper.GetActiveStudentsAsync(group.Id);
            var subjects = await AcademicHelper.GetSubjectsForGroupAsync(_activeCycle.Id, group.Id);
            CboMaterias.ItemsSource = subjects;
            // With no subjects, the partial combo is emptied so partials from the previously
            // selected group are not left showing.
            if (subjects.Any()) CboMaterias.SelectedIndex = 0;
            else CboParciales.ItemsSource = null;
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
            // Only the partials are used; the first element of the returned tuple is discarded.
            var (_, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(_activeCycle.Id, group.Id, subject.Id);
            CboParciales.ItemsSource = partials;
            if (partials.Any()) CboParciales.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al preparar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnParcialChanged(object sender, SelectionChangedEventArgs e)
    {
        await LoadEventsAsync();
    }

    private async Task LoadEventsAsync()
    {
        if (CboParciales.SelectedItem is not Partial partial) return;
        try
        {
            // Students are indexed by id once so both grids can resolve each event's student. An
            // id that is not in the dictionary gives an empty enrollment number and name.
            var students = (await App.Services.StudentService.GetAllAsync()).ToDictionary(s => s.Id);
            string Matricula(Guid id) => students.TryGetValue(id, out var s) ? s.Matricula : "";
            string Nombre(Guid id) => students.TryGetValue(id, out var s) ? s.NombreCompleto : "";

            var participation = (await App.Services.ParticipationService.GetByPartialAsync(partial.Id))
                .Select(p => new ParticipationGridRow
                {
                    Matricula = Matricula(p.StudentId), NombreAlumno = Nombre(p.StudentId), Fecha = p.Date,
                    Concepto = p.Concept, Puntos = p.Points, Observacion = p.Observation
                }).ToList();
            // An event whose type id is not in the cached _eventTypes list shows an empty Tipo.
            var discipline = (await App.Services.DisciplineService.GetByPartialAsync(partial.Id))
                .Select(d => new DisciplineGridRow
                {
                    Matricula = Matricula(d.StudentId), NombreAlumno = Nombre(d.StudentId), Fecha = d.Date,
                    Tipo = _eventTypes.FirstOrDefault(t => t.Id == d.DisciplineEventTypeId)?.Nombre ?? "",
                    Concepto = d.Concept, Penalidad = d.Penalty, Observacion = d.Observation
                }).ToList();

            GridParticipacion.ItemsSource = participation;
            GridDisciplina.ItemsSource = discipline;
            // Example: for a partial named 'Parcial 1' with 3 participations and 1 incident, the
            // text reads 'Parcial 1: 3 participación(es) y 1 incidencia(s) registradas.'
            TxtStatus.Text = $"{partial.Name}: {participation.Count} participación(es) y {discipline.Count} incidencia(s) registradas.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar la bitácora: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnTipoChanged(object sender, SelectionChangedEventArgs e)
    {
        // Pre-fills the penalty box with the type's default, formatted in the invariant culture
        // with up to two decimals: 0.50 becomes '0.5' and 1.00 becomes '1'. The box stays editable
        // before saving.
        if (CboTipos.SelectedItem is DisciplineEventType type)
            TxtPenalidad.Text = type.PenalidadPredeterminada.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private async void OnAddParticipation(object sender, RoutedEventArgs e)
    {
        if (CboAlumnos.SelectedItem is not Student student || CboParciales.SelectedItem is not Partial partial)
        {
            MessageBox.Show("Por favor selecciona un parcial y un alumno.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var concept = TxtConceptoParticipacion.Text.Trim();
        if (string.IsNullOrWhiteSpace(concept))
        {
            MessageBox.Show("Por favor escribe el concepto de la participación (ej. Pasó al pizarrón).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A comma is turned into a dot before parsing with the invariant culture, so '0,5' and
        // '0.5' both give 0.5. NumberStyles.Number also accepts a leading minus sign.
        if (!decimal.TryParse(TxtPuntos.Text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var points))
        {
            MessageBox.Show("Escribe los puntos como un número (ej. 1 o 0.5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var observation = TxtObservacionParticipacion.Text.Trim();
            // Without a signed-in user, the author id is Guid.Empty. A blank observation is passed
            // as null rather than an empty string.
            await App.Services.ParticipationService.AddEventAsync(student.Id, partial.Id, concept, points,
                App.Services.Auth.CurrentUser?.Id ?? Guid.Empty, observation.Length > 0 ? observation : null);
            // Concept, points and observation are cleared, then the log is reloaded so the grids
            // include the new entry.
            TxtConceptoParticipacion.Text = TxtPuntos.Text = TxtObservacionParticipacion.Text = "";
            await LoadEventsAsync();
            TxtStatus.Text = $"✅ Participación registrada para {student.NombreCompleto}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al registrar la participación: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnAddDiscipline(object sender, RoutedEventArgs e)
    {
        if (CboAlumnos.SelectedItem is not Student student || CboParciales.SelectedItem is not Partial partial)
        {
            MessageBox.Show("Por favor selecciona un parcial y un alumno.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (CboTipos.SelectedItem is not DisciplineEventType type)
        {
            MessageBox.Show("Por favor selecciona el tipo de incidencia (o crea uno con 'Nuevo tipo').", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var concept = TxtConceptoDisciplina.Text.Trim();
        if (string.IsNullOrWhiteSpace(concept))
        {
            MessageBox.Show("Por favor escribe el concepto de la incidencia.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The penalty is parsed with the same comma-to-dot rule as the points, so '0,5' is read as
        // 0.5.
        if (!decimal.TryParse(TxtPenalidad.Text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var penalty))
        {
            MessageBox.Show("Escribe la penalidad como un número (ej. 0.5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var observation = TxtObservacionDisciplina.Text.Trim();
            await App.Services.DisciplineService.AddEventAsync(student.Id, partial.Id, type.Id, penalty, concept,
                App.Services.Auth.CurrentUser?.Id ?? Guid.Empty, observation.Length > 0 ? observation : null);
            // Only concept and observation are cleared; the selected type and the penalty box keep
            // their values for the next entry.
            TxtConceptoDisciplina.Text = TxtObservacionDisciplina.Text = "";
            await LoadEventsAsync();
            TxtStatus.Text = $"✅ Incidencia '{type.Nombre}' registrada para {student.NombreCompleto}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al registrar la incidencia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnNewEventType(object sender, RoutedEventArgs e)
    {
        var nombre = TxtNombreTipo.Text.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            MessageBox.Show("Por favor escribe el nombre del tipo de incidencia (ej. Uso de celular).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The default penalty is parsed with the same comma-to-dot rule used for points and
        // penalties.
        if (!decimal.TryParse(TxtPenalidadTipo.Text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var penalty))
        {
            MessageBox.Show("Escribe la penalidad predeterminada como un número (ej. 0.5).", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await App.Services.DisciplineService.CreateEventTypeAsync(nombre, penalty);
            TxtNombreTipo.Text = TxtPenalidadTipo.Text = "";
            // Reloading the list rebinds the type combo, so the new type becomes selectable and
            // its name resolves in the discipline grid.
            await LoadEventTypesAsync();
            TxtStatus.Text = $"✅ Tipo de incidencia '{nombre}' creado.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al crear el tipo de incidencia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
