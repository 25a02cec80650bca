/*
 * Page that lists school cycles, creates a cycle from a name, start and end dates and a partial
 * count, and activates the selected cycle. The grid is reloaded after each change and every time
 * the page fires Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

/// <summary>Configuración — ciclos escolares: alta (queda como ciclo activo) y activación.</summary>
public partial class ConfigurationPage : Page
{
    public ConfigurationPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadCyclesAsync();
    }

    private async Task LoadCyclesAsync()
    {
        GridCiclos.ItemsSource = (await App.Services.SchoolCycleService.GetAllAsync()).ToList();
    }

    private async void OnCrearCiclo(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();
        // Both date pickers must have a date. The pattern match also unwraps them into non-null
        // DateTime values.
        if (string.IsNullOrWhiteSpace(nombre) || DpInicio.SelectedDate is not DateTime inicio || DpFin.SelectedDate is not DateTime fin)
        {
            MessageBox.Show("Nombre, Inicio y Fin son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Text that is not a positive integer falls back to 3. For example, '4' gives 4, while '0'
        // or 'abc' give 3.
        int parciales = int.TryParse(TxtParciales.Text.Trim(), out var n) && n > 0 ? n : 3;

        try
        {
            await App.Services.SchoolCycleService.CreateAsync(nombre, inicio, fin, parciales);
            // Only the name is cleared. The dates and partial count stay filled in for the next
            // entry.
            TxtNombre.Text = "";
            await LoadCyclesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al crear ciclo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnActivarCiclo(object sender, RoutedEventArgs e)
    {
        if (GridCiclos.SelectedItem is not SchoolCycle ciclo)
        {
            MessageBox.Show("Seleccione un ciclo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await App.Services.SchoolCycleService.SetActiveAsync(ciclo.Id);
        await LoadCyclesAsync();
    }
}
