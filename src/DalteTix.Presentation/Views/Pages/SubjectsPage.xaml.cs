/*
 * Catalog of subjects, backed by SubjectService. Each load fetches all subjects and wraps each one
 * in a row with a badge style chosen by its active flag. Create and edit go through
 * SubjectEditDialog, while status toggle and delete call the service directly. Each of these is
 * followed by a full reload, and no state is kept apart from the grid's items.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// Grid row over a Subject. A blank code or description shows "—", and the status text comes from
/// Activa.
/// </summary>
public class SubjectCatalogRow
{
    public Subject Subject { get; set; } = null!;
    public Guid Id => Subject.Id;
    public string Nombre => Subject.Nombre;
    public string CodigoDisplay => !string.IsNullOrWhiteSpace(Subject.Codigo) ? Subject.Codigo : "—";
    public string DescripcionDisplay => !string.IsNullOrWhiteSpace(Subject.Descripcion) ? Subject.Descripcion : "—";
    public bool Activa => Subject.Activa;
    public string EstadoTexto => Subject.Activa ? "Activa" : "Inactiva";
    public Style? BadgeStyle { get; set; }
}

public partial class SubjectsPage : Page
{
    public SubjectsPage()
    {
        InitializeComponent();
        // The lambda is async void, and each Loaded event triggers a fresh load.
        Loaded += async (_, _) => await LoadSubjectsAsync();
    }

    private async Task LoadSubjectsAsync()
    {
        try
        {
            // A missing style key makes FindResource throw, and the catch below shows it as a
            // loading error.
            var badgeActive = FindResource("BadgeSuccess") as Style;
            var badgeInactive = FindResource("BadgeDanger") as Style;
            GridSubjects.ItemsSource = (await App.Services.SubjectService.GetAllAsync())
                .Select(s => new SubjectCatalogRow { Subject = s, BadgeStyle = s.Activa ? badgeActive : badgeInactive })
                .ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar materias: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnNuevaMateria(object sender, RoutedEventArgs e)
    {
        var dialog = new Dialogs.SubjectEditDialog(null) { Owner = Window.GetWindow(this) };
        // The list reloads only when the dialog reports success.
        if (dialog.ShowDialog() == true) await LoadSubjectsAsync();
    }

    private async void OnEditarMateria(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubjectCatalogRow row)
        {
            var dialog = new Dialogs.SubjectEditDialog(row.Subject) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true) await LoadSubjectsAsync();
        }
    }

    private async void OnToggleEstado(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubjectCatalogRow row)
        {
            // The status is toggled without confirmation, and then the list reloads to show the
            // new badge.
            await App.Services.SubjectService.ToggleStatusAsync(row.Subject);
            await LoadSubjectsAsync();
        }
    }

    private async void OnEliminarMateria(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubjectCatalogRow row)
        {
            var result = MessageBox.Show(
                $"¿Está seguro de que desea eliminar la materia {row.Nombre}?",
                "Confirmar Eliminación", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // The subject is deleted only on a Yes answer.
            if (result == MessageBoxResult.Yes)
            {
                await App.Services.SubjectService.DeleteAsync(row.Id);
                await LoadSubjectsAsync();
            }
        }
    }
}
