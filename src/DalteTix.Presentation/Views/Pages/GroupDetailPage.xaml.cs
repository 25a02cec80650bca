/*
 * Shows one group's active students and its assigned subjects, and refreshes them after a subject
 * is assigned, a student is added or students are imported from a file. The page keeps only the
 * group id and re-queries the group in each load and handler, mainly to get its school cycle id
 * for the dialogs and the import. When the page loads, students are loaded first and subjects
 * second, one after the other.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;
using DalteTix.Presentation.Views.Dialogs;

namespace DalteTix.Presentation.Views.Pages;

public partial class GroupDetailPage : Page
{
    /// <summary>
    /// Set once at construction, and used for every query on this page.
    /// </summary>
    private readonly Guid _groupId;

    public GroupDetailPage(Guid groupId)
    {
        _groupId = groupId;
        InitializeComponent();
        // WPF can raise Loaded again when the page re-enters the visual tree, so the lists are
        // queried again each time.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadStudentsAsync();
        await LoadSubjectsAsync();
    }

    private async Task LoadStudentsAsync()
    {
        var grupo = await App.Services.GroupService.GetByIdAsync(_groupId);
        // If the group is not found, the header keeps its XAML text, but the student grid is still
        // filled from the enrollments.
        if (grupo is not null)
            TxtGroupName.Text = $"Grupo: {grupo.Nombre} — {grupo.Grado}";

        var enrollments = await App.Services.EnrollmentService.GetByGroupAsync(_groupId);
        var rows = new List<object>();
        // Only enrollments with status Activo are kept. Each one triggers its own awaited student
        // lookup, and enrollments whose student is not found are skipped.
        foreach (var en in enrollments.Where(e => e.Status == EnrollmentStatus.Activo))
        {
            var est = await App.Services.StudentService.GetByIdAsync(en.StudentId);
            // Anonymous rows expose only Matricula, NombreCompleto and Estado, so the grid columns
            // must bind to those names.
            if (est is not null)
                rows.Add(new { est.Matricula, est.NombreCompleto, est.Estado });
        }
        GridStudents.ItemsSource = rows;
    }

    private async Task LoadSubjectsAsync()
    {
        var grupo = await App.Services.GroupService.GetByIdAsync(_groupId);
        // With no group there is no cycle id, so the subject list keeps its previous items.
        if (grupo is null) return;

        var subjects = await Helpers.AcademicHelper.GetSubjectsForGroupAsync(grupo.CicloEscolarId, _groupId);
        ListMaterias.ItemsSource = subjects;
    }

    private async void OnAssignSubject(object sender, RoutedEventArgs e)
    {
        var grupo = await App.Services.GroupService.GetByIdAsync(_groupId);
        if (grupo is null) return;

        var dialog = new AssignSubjectDialog(grupo.CicloEscolarId, _groupId)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog returns true only when the dialog confirmed the assignment. Subjects are
        // reloaded before the confirmation message is shown.
        if (dialog.ShowDialog() == true)
        {
            await LoadSubjectsAsync();
            System.Windows.MessageBox.Show("Materia asignada al grupo correctamente.", "Materia Asignada",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void OnAddStudent(object sender, RoutedEventArgs e)
    {
        var grupo = await App.Services.GroupService.GetByIdAsync(_groupId);
        if (grupo is null) return;

        var dialog = new NewStudentDialog(grupo.CicloEscolarId, _groupId)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            // Only the student grid is refreshed, because adding a student does not change the
            // subjects.
            await LoadStudentsAsync();
        }
    }

    private async void OnImportStudents(object sender, RoutedEventArgs e)
    {
        var grupo = await App.Services.GroupService.GetByIdAsync(_groupId);
        if (grupo is null) return;

        var openDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar archivo para importar alumnos",
            Filter = "Archivos de datos (*.xlsx;*.csv;*.xls)|*.xlsx;*.csv;*.xls|Todos los archivos (*.*)|*.*"
        };

        if (openDialog.ShowDialog() == true)
        {
            // Any exception from the import is shown to the user, and the student grid is left as
            // it was.
            try
            {
                var result = await App.Services.ImportExport.ImportStudentsAsync(
                    openDialog.FileName,
                    grupo.CicloEscolarId,
                    _groupId);

                System.Windows.MessageBox.Show($"Importación completada: {result.ImportedCount} alumnos inscritos en este grupo.",
                    "Importación", MessageBoxButton.OK, MessageBoxImage.Information);
                // MessageBox.Show blocks, so the grid refreshes only after the user dismisses the
                // summary.
                await LoadStudentsAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error al importar alumnos: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
