/*
 * Lists the groups of a selected school cycle in a searchable grid, along with each group's count
 * of active students. On load, cycles are fetched before groups because the group query reads the
 * selected cycle. Each load keeps the full result in _allRows, and ApplyFilter narrows that list
 * by the search text without querying again. Creating a group through the dialog, refreshing or
 * changing the cycle reloads the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>
/// Flat display row for the grid; NumAlumnos counts only Activo enrollments, and Estado is the text
/// form of the group's active flag.
/// </summary>
public class GroupRow
{
    public Guid   Id         { get; set; }
    public string Nombre     { get; set; } = "";
    public string Grado      { get; set; } = "";
    public string Turno      { get; set; }
    public int    NumAlumnos { get; set; }
    public string Estado     { get; set; } = "";
}

public partial class GroupsPage : Page
{
    /// <summary>
    /// Unfiltered rows from the last load; every search filters this list.
    /// </summary>
    private List<GroupRow> _allRows = new();

    public GroupsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Order matters: LoadGroupsAsync returns early when no cycle is selected yet.
        await LoadCyclesAsync();
        await LoadGroupsAsync();
    }

    private async Task LoadCyclesAsync()
    {
        var ciclos = await App.Services.SchoolCycleService.GetAllAsync();
        CboCiclo.ItemsSource = ciclos;
        CboCiclo.DisplayMemberPath = "Nombre";
        CboCiclo.SelectedItem = ciclos.FirstOrDefault(c => c.Activo);
    }

    private async Task LoadGroupsAsync()
    {
        if (CboCiclo.SelectedItem is not Domain.Entities.SchoolCycle ciclo) return;
        var groups = await App.Services.GroupService.GetByCycleAsync(ciclo.Id);
        var rows = new List<GroupRow>();
        foreach (var g in groups)
        {
            // One enrollment query is issued per group, so load time grows with the number of
            // groups.
            var enrollments = await App.Services.EnrollmentService.GetByGroupAsync(g.Id);
            rows.Add(new GroupRow
            {
                Id         = g.Id,
                Nombre     = g.Nombre,
                Grado      = g.Grado,
                Turno      = g.Turno,
                NumAlumnos = enrollments.Count(e => e.Status == Domain.Entities.EnrollmentStatus.Activo),
                Estado     = g.Activo ? "Activo" : "Inactivo"
            });
        }
        _allRows = rows;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Matching is a case-insensitive substring test on Nombre or Grado only; for example, "2a"
        // matches a group named "2A". An empty or blank search shows every row.
        var search = TxtSearch.Text.Trim().ToLower();
        GridGroups.ItemsSource = string.IsNullOrEmpty(search)
            ? _allRows
            : _allRows.Where(r =>
                r.Nombre.ToLower().Contains(search) ||
                r.Grado.ToLower().Contains(search)).ToList();
    }

    private async void OnNuevoGrupo(object sender, RoutedEventArgs e)
    {
        if (CboCiclo.SelectedItem is not Domain.Entities.SchoolCycle ciclo)
        {
            MessageBox.Show("Selecciona un ciclo primero.");
            return;
        }
        var dialog = new Views.Dialogs.NewGroupDialog(ciclo.Id) { Owner = Window.GetWindow(this) };
        // The list reloads only when the dialog closes with a true result.
        if (dialog.ShowDialog() == true) await LoadGroupsAsync();
    }

    private void OnImportarAlumnos(object sender, RoutedEventArgs e)
    {
        // Navegar a la página de import
        NavigationService?.Navigate(new ImportExportPage());
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadGroupsAsync();

    private void OnSearch(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void OnCicloChanged(object sender, SelectionChangedEventArgs e) => await LoadGroupsAsync();

    private void OnGroupSelected(object sender, SelectionChangedEventArgs e) { }

    private void OnVerGrupo(object sender, RoutedEventArgs e)
    {
        // Each button's Tag carries its GroupRow; a click from a sender without one is ignored.
        if (((Button?)sender)?.Tag is GroupRow row)
            NavigationService?.Navigate(new GroupDetailPage(row.Id));
    }

    private void OnEditarGrupo(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Edición de grupo — disponible en próxima iteración.");
    }
}
