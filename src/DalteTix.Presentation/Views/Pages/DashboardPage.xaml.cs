/*
 * Fills a dashboard with a greeting for the signed-in user and figures for the active school
 * cycle: its group count, its active students, its group-subject pairs with an open partial, and a
 * grid with one row per group-subject assignment. The data load starts when the page's Loaded
 * event fires, and the four quick-action handlers only navigate to other pages. When no cycle is
 * active, the counters show zero and the grid is left untouched. An exception during loading is
 * shown in TxtStatus.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalteTix.Presentation.Views.Pages;

public partial class DashboardPage : System.Windows.Controls.Page
{
    public DashboardPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With no signed-in user, the null-conditional reads yield nulls, so the greeting ends
        // with blank name parts instead of throwing.
        var user = App.Services.Auth.CurrentUser;
        TxtWelcome.Text = $"Bienvenido, {user?.Nombre} {user?.Apellidos}";
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            var cycle = await App.Services.SchoolCycleService.GetActiveAsync();
            if (cycle != null)
            {
                TxtCiclo.Text = cycle.Nombre;
                TxtCicloFechas.Text = $"{cycle.FechaInicio:dd/MM/yy} – {cycle.FechaFin:dd/MM/yy}";

                var groups = await App.Services.GroupService.GetByCycleAsync(cycle.Id);
                TxtGrupos.Text = groups.Count().ToString();

                var groupSubjects = await App.Services.GroupSubjectService.GetByCycleAsync(cycle.Id);
                var assignmentRows = new List<AssignmentRow>();
                var totalAlumnos = 0;
                // A group appears once for each subject it carries, so this set records which
                // groups have already had their students counted.
                var countedGroups = new HashSet<Guid>();
                var totalParciales = 0;

                foreach (var gs in groupSubjects)
                {
                    var group = await App.Services.GroupService.GetByIdAsync(gs.GroupId);
                    var enrollments = await App.Services.EnrollmentService.GetByGroupAsync(gs.GroupId);
                    // Example: a group with 30 active enrollments and two subjects adds 30, not
                    // 60, because the second Add for that group returns false.
                    if (countedGroups.Add(gs.GroupId)) totalAlumnos += enrollments.Count(e => e.Status == DalteTix.Domain.Entities.EnrollmentStatus.Activo);

                    var partials = await App.Services.PartialService.GetByGroupSubjectAsync(gs.Id);
                    var activePartial = partials.FirstOrDefault(p => p.Status == DalteTix.Domain.Entities.PartialStatus.Open);
                    // This counts group-subject pairs that have a partial with Open status, so it
                    // can exceed the number of groups.
                    if (activePartial != null) totalParciales++;

                    var subject = (await App.Services.Subjects.GetAllAsync()).FirstOrDefault(s => s.Id == gs.SubjectId);

                    // A missing group or subject gives an empty name. Without an open partial, the
                    // row shows 'Sin parcial' and '—'.
                    assignmentRows.Add(new AssignmentRow
                    {
                        GroupName   = group?.Nombre ?? "",
                        SubjectName = subject?.Nombre ?? "",
                        PartialName = activePartial?.Name ?? "Sin parcial",
                        Status      = activePartial?.Status.ToString() ?? "—"
                    });
                }

                TxtAlumnos.Text = totalAlumnos.ToString();
                TxtParciales.Text = totalParciales.ToString();
                GridAsignaciones.ItemsSource = assignmentRows;
            }
            else
            {
                TxtCiclo.Text = "Sin ciclo activo";
                TxtGrupos.Text = "0";
                TxtAlumnos.Text = "0";
                TxtParciales.Text = "0";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Error al cargar datos: {ex.Message}";
        }
    }

    private void OnNuevoParcial(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new GroupsPage());

    private void OnNuevaSesion(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new AttendancePage());

    private void OnInscribirAlumno(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new GroupsPage());

    private void OnVerCalificaciones(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new GradeBookPage());
}
