/*
 * Modal dialog that creates a group in a fixed cycle from a name, a grade and an optional shift.
 * It closes with DialogResult true once the service call returns.
 */
using System.Windows;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class NewGroupDialog : Window
{
    private readonly Guid _cycleId;

    public NewGroupDialog(Guid cycleId)
    {
        _cycleId = cycleId;
        InitializeComponent();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();
        string grado = TxtGrado.Text.Trim();
        // A blank shift is sent as null rather than as an empty string.
        string? turno = string.IsNullOrWhiteSpace(TxtTurno.Text) ? null : TxtTurno.Text.Trim();

        if (string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(grado))
        {
            MessageBox.Show("Nombre y Grado son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The return value of this call is not read, so only an exception keeps the dialog
            // open.
            await App.Services.GroupService.CreateAsync(_cycleId, nombre, grado, turno);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al crear grupo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
