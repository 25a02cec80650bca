/*
 * Catalog of all students, with text search, a status filter and a group filter. On load, the
 * filter options are filled first, and that step also stores the active cycle's groups in _groups.
 * LoadStudentsAsync then depends on _groups to give each student a group, taken from the active
 * enrollments in those groups. The full set of rows is kept in _allRows. ApplyFilters derives the
 * visible grid and the summary from _allRows whenever the search text or a filter changes. Create,
 * edit, status change, group change and delete each go through a dialog or a service call, then
 * rebuild everything with LoadStudentsAsync.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Views.Dialogs;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// Grid row built over a Student. Blank CURP, phone and tutor contact show "—", and the group shows
/// "Sin asignar" unless the load assigns one.
/// </summary>
public class StudentCatalogRow
{
    public Student Student { get; set; } = null!;
    public Guid Id => Student.Id;
    public string Matricula => Student.Matricula;
    public string NombreCompleto => Student.NombreCompleto;
    public string CURP => !string.IsNullOrWhiteSpace(Student.CURP) ? Student.CURP : "—";
    public string Telefono => !string.IsNullOrWhiteSpace(Student.Telefono) ? Student.Telefono : "—";
    public string ContactoTutor => !string.IsNullOrWhiteSpace(Student.ContactoTutor) ? Student.ContactoTutor : "—";
    public string GrupoNombre { get; set; } = "Sin asignar";
    public Guid? GrupoId { get; set; }
    /// <summary>
    /// Holds the enum name, which matches the status filter items taken from Enum.GetNames, so a
    /// direct string comparison works.
    /// </summary>
    public string Estado => Student.Estado.ToString();
    public Style? BadgeStyle { get; set; }
}

public partial class StudentsPage : Page
{
    /// <summary>
    /// Unfiltered rows, replaced on each load. ApplyFilters never modifies this list.
    /// </summary>
    private List<StudentCatalogRow> _allRows = new();
    /// <summary>
    /// Holds only groups of the active school cycle. It stays empty if no cycle is active, and then
    /// every student shows "Sin asignar".
    /// </summary>
    private List<Group> _groups = new();

    public StudentsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadFilterOptionsAsync();
        await LoadStudentsAsync();
    }

    private async Task LoadFilterOptionsAsync()
    {
        // Cargar estados
        var estados = new List<string> { "Todos los estados" };
        estados.AddRange(Enum.GetNames(typeof(StudentStatus)));
        CboFiltroEstado.ItemsSource = estados;
        CboFiltroEstado.SelectedIndex = 0;

        // Cargar grupos actuales
        try
        {
            var activeCycle = await App.Services.SchoolCycleService.GetActiveAsync();
            if (activeCycle is not null)
            {
                // If no cycle is active, _groups keeps whatever it held before.
                _groups = (await App.Services.GroupService.GetByCycleAsync(activeCycle.Id)).ToList();
            }

            var gruposList = new List<string> { "Todos los grupos" };
            // The group filter works on names, so groups that share a name are filtered together.
            gruposList.AddRange(_groups.Select(g => g.Nombre));
            CboFiltroGrupo.ItemsSource = gruposList;
            CboFiltroGrupo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al cargar grupos: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadStudentsAsync()
    {
        try
        {
            var students = (await App.Services.StudentService.GetAllAsync()).ToList();

            // Mapear los grupos a los estudiantes
            var studentGroupMap = new Dictionary<Guid, (string GrupoNombre, Guid GrupoId)>();
            // One enrollment query runs per group, awaited in sequence.
            foreach (var g in _groups)
            {
                var enrollments = (await App.Services.EnrollmentService.GetByGroupAsync(g.Id))
                    .Where(e => e.Status == EnrollmentStatus.Activo);
                foreach (var e in enrollments)
                {
                    // The first group wins. A student with active enrollments in two groups is
                    // shown in whichever comes first in _groups.
                    if (!studentGroupMap.ContainsKey(e.StudentId))
                    {
                        studentGroupMap[e.StudentId] = (g.Nombre, g.Id);
                    }
                }
            }

            // FindResource throws when a key is missing, and the catch below then reports it as a
            // student-loading error.
            var badgeActive = FindResource("BadgeSuccess") as Style;
            var badgeInactive = FindResource("BadgeDanger") as Style;
            var badgeWarn = FindResource("BadgeWarning") as Style;

            _allRows = [];
            foreach (var s in students)
            {
                string groupName;
                Guid? groupId = null;
                if (studentGroupMap.TryGetValue(s.Id, out var assignment))
                {
                    groupName = assignment.GrupoNombre;
                    groupId = assignment.GrupoId;
                }
                else
                {
                    groupName = "Sin asignar";
                }

                // Any status other than Activo or Inactivo gets the warning badge.
                var style = s.Estado switch
                {
                    StudentStatus.Activo => badgeActive,
                    StudentStatus.Inactivo => badgeInactive,
                    _ => badgeWarn
                };

                _allRows.Add(new StudentCatalogRow
                {
                    Student = s,
                    GrupoNombre = groupName,
                    GrupoId = groupId,
                    BadgeStyle = style
                });
            }

            // Re-applying the current search and selections keeps the user's view after each
            // reload.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al cargar alumnos: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyFilters()
    {
        // Matching is case-insensitive substring search over the student number, the full name and
        // the raw CURP.
        var search = TxtSearch.Text?.Trim().ToLowerInvariant() ?? "";
        var estadoSel = CboFiltroEstado.SelectedItem as string;
        var grupoSel = CboFiltroGrupo.SelectedItem as string;

        var filtered = _allRows.AsEnumerable();

        // Búsqueda
        if (!string.IsNullOrEmpty(search))
        {
            filtered = filtered.Where(r =>
                r.Matricula.ToLowerInvariant().Contains(search) ||
                r.NombreCompleto.ToLowerInvariant().Contains(search) ||
                r.Student.CURP?.ToLowerInvariant().Contains(search) == true);
        }

        // Filtro Estado
        if (!string.IsNullOrEmpty(estadoSel) && estadoSel != "Todos los estados")
        {
            // Status filtering compares enum names. For example, "Inactivo" keeps only rows whose
            // Estado is "Inactivo".
            filtered = filtered.Where(r => r.Estado == estadoSel);
        }

        // Filtro Grupo
        if (!string.IsNullOrEmpty(grupoSel) && grupoSel != "Todos los grupos")
        {
            filtered = filtered.Where(r => r.GrupoNombre == grupoSel);
        }

        // Sorting by paternal surname and then first name happens after filtering.
        var result = filtered.OrderBy(r => r.Student.ApellidoPaterno).ThenBy(r => r.Student.Nombre).ToList();
        GridStudents.ItemsSource = result;
        // Counts cover only the filtered rows. For example, 10 shown rows with 7 active give
        // "Total: 10 alumno(s) | 7 activo(s)".
        var activos = result.Count(r => r.Student.Estado == StudentStatus.Activo);
        TxtSummary.Text = $"Total: {result.Count} alumno(s) | {activos} activo(s)";
    }

    private void OnSearch(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilters();
    private void OnFiltroChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();

    private async void OnNuevoAlumno(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new student.
        var dialog = new StudentEditDialog(null)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadStudentsAsync();
        }
    }

    private async void OnEditarAlumno(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag. Any other sender is ignored.
        if (sender is Button btn && btn.Tag is StudentCatalogRow row)
        {
            var dialog = new StudentEditDialog(row.Student)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                await LoadStudentsAsync();
            }
        }
    }

    private async void OnToggleEstado(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is StudentCatalogRow row)
        {
            // Activo becomes Inactivo, and any other status becomes Activo.
            var nextStatus = (row.Student.Estado == StudentStatus.Activo) ? StudentStatus.Inactivo : StudentStatus.Activo;
            var actionText = (nextStatus == StudentStatus.Activo) ? "activar" : "dar de baja";

            var result = System.Windows.MessageBox.Show(
                $"¿Está seguro de que desea {actionText} al alumno {row.NombreCompleto} ({row.Matricula})?",
                "Confirmación de Estado",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The change is recorded with a fixed reason text, and then the catalog is
                // reloaded.
                await App.Services.StudentService.ChangeStatusAsync(row.Student, nextStatus, "Cambio manual desde catálogo");
                await LoadStudentsAsync();
            }
        }
    }

    private async void OnCambioGrupo(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is StudentCatalogRow row)
        {
            // Passes the current group id, which is null when the student has no group in the
            // active cycle.
            var dialog = new ChangeGroupDialog(row.Id, row.GrupoId)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                await LoadStudentsAsync();
            }
        }
    }

    private async void OnEliminarAlumno(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is StudentCatalogRow row)
        {
            var result = System.Windows.MessageBox.Show(
                $"¿Está seguro de que desea eliminar al alumno {row.NombreCompleto} ({row.Matricula})?\n\nEsta acción quitará al alumno del sistema.",
                "Confirmar Eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Deletion runs only after a Yes answer. The full reload then drops the row.
                await App.Services.StudentService.DeleteAsync(row.Id);
                await LoadStudentsAsync();
            }
        }
    }

    private void OnImportarAlumnos(object sender, RoutedEventArgs e)
    {
        // NavigationService is null when the page is not hosted in a navigation container, and
        // then nothing happens.
        NavigationService?.Navigate(new ImportExportPage());
    }
}
