/*
 * Modal dialog that registers a student and then enrolls that student in a fixed group and cycle.
 * OnSave runs both steps in order. Each step reports its own failure and leaves the dialog open.
 * DialogResult becomes true only after both steps succeed.
 */
using System.Windows;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class NewStudentDialog : Window
{
    private readonly Guid _cycleId;
    private readonly Guid _groupId;

    public NewStudentDialog(Guid cycleId, Guid groupId)
    {
        _cycleId = cycleId;
        _groupId = groupId;
        InitializeComponent();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string matricula = TxtMatricula.Text.Trim();
        string nombre = TxtNombre.Text.Trim();
        string paterno = TxtPaterno.Text.Trim();
        // A blank second surname is passed as null.
        string? materno = string.IsNullOrWhiteSpace(TxtMaterno.Text) ? null : TxtMaterno.Text.Trim();

        if (string.IsNullOrWhiteSpace(matricula) || string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(paterno))
        {
            MessageBox.Show("Matrícula, Nombre y Primer Apellido son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var (success, student, message) = await App.Services.StudentService.CreateAsync(matricula, nombre, paterno, materno);
            // A success result with a null student still counts as a failure, because the
            // student's Id is needed for enrollment.
            if (!success || student == null)
            {
                MessageBox.Show(message ?? "Error al registrar alumno.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Runs only after the student has been created. If enrollment fails, the CreateAsync
            // call above is not undone here.
            var (enrolled, _, error) = await App.Services.EnrollmentService.EnrollAsync(student.Id, _groupId, _cycleId);
            if (!enrolled)
            {
                MessageBox.Show(error ?? "Error al inscribir alumno.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar alumno: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
