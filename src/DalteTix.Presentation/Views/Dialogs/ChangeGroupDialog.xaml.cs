/*
 * Modal dialog that moves a student to another group of the active cycle, or enrolls the student
 * when there is no current group. OnLoaded fetches the active cycle and its groups, leaving out
 * the current group. OnSave chooses enrollment or a group change based on currentGroupId. It
 * closes with DialogResult true only when the service reports success.
 */
using System.Windows;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class ChangeGroupDialog : Window
{
    private readonly Guid _studentId;
    private readonly Guid? _currentGroupId;
    /// <summary>
    /// Null until OnLoaded has finished, and also null when there is no active cycle. OnSave stops
    /// with a warning while it is null.
    /// </summary>
    private SchoolCycle? _cycle;

    public ChangeGroupDialog(Guid studentId, Guid? currentGroupId)
    {
        _studentId = studentId;
        _currentGroupId = currentGroupId;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _cycle = await App.Services.SchoolCycleService.GetActiveAsync();
        if (_cycle != null)
            CboGrupo.ItemsSource = (await App.Services.GroupService.GetByCycleAsync(_cycle.Id)).Where(g => g.Id != _currentGroupId).ToList();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_cycle == null || CboGrupo.SelectedItem is not Group group)
        {
            MessageBox.Show("Seleccione el nuevo grupo del ciclo activo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool ok;
        string? error;
        // Sin grupo actual (sin inscripción activa en el ciclo): se inscribe en el grupo elegido.
        if (_currentGroupId is null)
            (ok, _, error) = await App.Services.EnrollmentService.EnrollAsync(_studentId, group.Id, _cycle.Id);
        else
            (ok, error) = await App.Services.EnrollmentService.ChangeGroupAsync(_studentId, _cycle.Id, group.Id, TxtNotas.Text.Trim());
        if (!ok)
        {
            MessageBox.Show(error ?? "Error al cambiar de grupo.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
