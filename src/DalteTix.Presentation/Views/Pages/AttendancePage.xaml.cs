/*
 * Takes attendance for one group, subject and partial on a chosen date. Loading cascades: the
 * active cycle gives the groups, a selected group gives its subjects, and a selected subject gets
 * or creates its group-subject assignment and partials. Each of these steps ends by rebuilding one
 * editable row per active student. Rows are prefilled from a session on the same calendar day when
 * one exists, and otherwise start marked as attended. Saving reuses or creates that day's session,
 * then writes one record per row whose value parses as an attendance value.
 */
namespace DalteTix.Presentation.Views.Pages;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;

public partial class AttendancePage : Page
{
    /// <summary>
    /// Partials of the current subject, replaced whenever a subject is prepared and bound to the
    /// partial combo.
    /// </summary>
    private List<Partial> _partials = [];
    private SchoolCycle? _activeCycle;
    /// <summary>
    /// Assignment of the selected subject to the selected group. It stays null until a subject has
    /// been prepared, and OnSaveAttendance refuses to save while it is null.
    /// </summary>
    private GroupSubject? _currentGroupSubject;

    /// <summary>
    /// Rows bound to the grid. Each load builds a new collection instead of editing this one, so
    /// the grid is pointed at the new instance every time.
    /// </summary>
    private ObservableCollection<AttendanceRowDto> _rows = [];

    public AttendancePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The date is set before loading, so the first student load looks for today's session.
        DpFechaSesion.SelectedDate = DateTime.Today;
        await LoadCycleAndGroupsAsync();
    }

    private async Task LoadCycleAndGroupsAsync()
    {
        try
        {
            // Without an active cycle nothing else can load, and the selection handlers below
            // return early while this stays null.
            _activeCycle = await App.Services.SchoolCycleService.GetActiveAsync();
            if (_activeCycle == null)
            {
                TxtStatus.Text = "⚠️ No hay un ciclo escolar activo. Ve a Configuración para activarlo.";
                return;
            }

            var groups = (await App.Services.GroupService.GetByCycleAsync(_activeCycle.Id)).ToList();
            CboGrupos.ItemsSource = groups;
            CboGrupos.DisplayMemberPath = "Nombre";
            CboGrupos.SelectedValuePath = "Id";

            // Setting SelectedIndex raises SelectionChanged, which starts the group, subject and
            // partial cascade below. An empty list leaves subjects, partials and rows unloaded.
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

    /// <summary>
    /// Reloads subjects for the new group. With no subjects only the partial list is cleared; the
    /// student grid and the current assignment keep their previous contents.
    /// </summary>
    private async void OnGrupoChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGroup = CboGrupos.SelectedItem as Group;
        if (selectedGroup == null || _activeCycle == null) return;

        try
        {
            var subjects = await AcademicHelper.GetSubjectsForGroupAsync(_activeCycle.Id, selectedGroup.Id);
            CboMaterias.ItemsSource = subjects;
            CboMaterias.DisplayMemberPath = "Nombre";
            CboMaterias.SelectedValuePath = "Id";

            if (subjects.Any())
                CboMaterias.SelectedIndex = 0;
            else
                CboParciales.ItemsSource = null;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar materias del grupo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnMateriaChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGroup = CboGrupos.SelectedItem as Group;
        var selectedSubject = CboMaterias.SelectedItem as Subject;

        if (selectedGroup == null || selectedSubject == null || _activeCycle == null) return;

        try
        {
            // Get (or create) assignment & dynamic academic partials
            var (groupSubject, partials) = await AcademicHelper.EnsureGroupSubjectAndPartialsAsync(
                _activeCycle.Id, selectedGroup.Id, selectedSubject.Id);

            // Kept for OnSaveAttendance, which needs the assignment id when it has to create a
            // session.
            _currentGroupSubject = groupSubject;
            _partials = partials;

            CboParciales.ItemsSource = _partials;
            CboParciales.DisplayMemberPath = "Name";
            CboParciales.SelectedValuePath = "Id";

            // Selecting a partial raises SelectionChanged too, so students can be loaded from
            // there as well as by the explicit call below.
            if (_partials.Any())
                CboParciales.SelectedIndex = 0;

            // Load students of this group
            await LoadStudentsAsync(selectedGroup.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al preparar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Switching the partial rebuilds the rows because the session that is looked up depends on the
    /// partial. Marks that were not saved are replaced.
    /// </summary>
    private async void OnParcialChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedGroup = CboGrupos.SelectedItem as Group;
        if (selectedGroup != null)
        {
            await LoadStudentsAsync(selectedGroup.Id);
        }
    }

    /// <summary>
    /// Builds the grid rows for a group. The session lookup needs both a selected partial and a
    /// date; if either is missing, every row starts as attended and the topic box is cleared.
    /// </summary>
    private async Task LoadStudentsAsync(Guid groupId)
    {
        try
        {
            var students = await AcademicHelper.GetActiveStudentsAsync(groupId);
            var rows = new ObservableCollection<AttendanceRowDto>();

            // Existing session for selected parcial & date?
            var selectedPartial = CboParciales.SelectedItem as Partial;
            ClassSession? existingSession = null;
            if (selectedPartial != null && DpFechaSesion.SelectedDate.HasValue)
            {
                var sessions = await App.Services.AttendanceService.GetSessionsAsync(selectedPartial.Id);
                // Sessions match by calendar day only, so a session stored at 10:00 and a picker
                // value at midnight of the same day are treated as the same session. The first
                // match wins.
                existingSession = sessions.FirstOrDefault(s =>
                    s.Date.Date == DpFechaSesion.SelectedDate.Value.Date);
            }

            Dictionary<Guid, AttendanceRecord>? existingRecords = null;
            if (existingSession != null)
            {
                var records = await App.Services.AttendanceService.GetRecordsBySessionAsync(existingSession.Id);
                // Records are keyed by student, so two records for one student in a session would
                // make ToDictionary throw, and the catch below would handle it.
                existingRecords = records.ToDictionary(r => r.StudentId);
                TxtTemaSesion.Text = existingSession.Description ?? "";
            }
            else
            {
                TxtTemaSesion.Text = "";
            }

            // Students with no stored record keep the default value. Records of students who are
            // no longer returned as active are not shown.
            foreach (var student in students)
            {
                var row = new AttendanceRowDto
                {
                    StudentId = student.Id,
                    Matricula = student.Matricula,
                    NombreCompleto = student.NombreCompleto,
                    Valor = "Asistencia"
                };

                if (existingRecords != null && existingRecords.TryGetValue(student.Id, out var record))
                {
                    // The value is stored as the enum member name, the same text that
                    // Enum.TryParse reads back on save.
                    row.Valor = record.Valor.ToString();
                    row.Observacion = record.Observacion;
                }

                rows.Add(row);
            }

            _rows = rows;
            GridAsistencia.ItemsSource = _rows;
            TxtStatus.Text = $"{_rows.Count} alumnos listos para pase de lista.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar alumnos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Changes the rows in memory only; nothing is stored until the attendance is saved.
    /// </summary>
    private void OnMarcarTodosPresentes(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows)
        {
            row.Valor = "Asistencia";
        }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        var selectedGroup = CboGrupos.SelectedItem as Group;
        if (selectedGroup != null)
        {
            await LoadStudentsAsync(selectedGroup.Id);
        }
    }

    private async void OnSaveAttendance(object sender, RoutedEventArgs e)
    {
        // Checks the assignment, the partial and the date in that order, showing the first one
        // that is missing.
        if (_currentGroupSubject == null)
        {
            MessageBox.Show("Por favor selecciona un grupo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedPartial = CboParciales.SelectedItem as Partial;
        if (selectedPartial == null)
        {
            MessageBox.Show("Por favor selecciona un parcial.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!DpFechaSesion.SelectedDate.HasValue)
        {
            MessageBox.Show("Por favor selecciona la fecha de la sesión.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var date = DpFechaSesion.SelectedDate.Value;
        var tema = TxtTemaSesion.Text.Trim();

        // Disabled across the awaits so a second click can't start a parallel save. The finally
        // re-enables it, including after the early return when session creation fails.
        BtnSave.IsEnabled = false;

        try
        {
            // Find existing session or create one
            var sessions = await App.Services.AttendanceService.GetSessionsAsync(selectedPartial.Id);
            // Uses the same calendar-day match as LoadStudentsAsync, so saving twice on one day
            // updates one session instead of adding another.
            var session = sessions.FirstOrDefault(s => s.Date.Date == date.Date);

            if (session == null)
            {
                // A blank topic is stored as null, both for a new session and when updating an
                // existing one.
                var (ok, created, err) = await App.Services.AttendanceService.CreateSessionAsync(
                    selectedPartial.Id, _currentGroupSubject.Id, date, string.IsNullOrEmpty(tema) ? null : tema);

                if (!ok || created == null)
                {
                    MessageBox.Show($"Error al crear sesión: {err}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                session = created;
            }
            else
            {
                session.Description = string.IsNullOrEmpty(tema) ? null : tema;
                await App.Services.Attendance.UpdateSessionAsync(session);
            }

            // Save all attendance records
            int count = 0;
            // Records are written one at a time. An exception partway through leaves the earlier
            // rows saved and jumps to the catch.
            foreach (var row in _rows)
            {
                // Rows whose text is not an attendance value name are skipped and not counted, so
                // count can be lower than the number of rows.
                if (Enum.TryParse<AttendanceValue>(row.Valor, out var val))
                {
                    await App.Services.AttendanceService.RecordAttendanceAsync(
                        session.Id, row.StudentId, val, row.Observacion);
                    count++;
                }
            }

            TxtStatus.Text = $"✅ Asistencia guardada correctamente para {count} alumnos ({date:dd/MM/yyyy}).";
            MessageBox.Show($"Se guardó la lista de asistencia de {count} alumnos correctamente.", 
                "Asistencia Guardada", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar asistencia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnSave.IsEnabled = true;
        }
    }
}
