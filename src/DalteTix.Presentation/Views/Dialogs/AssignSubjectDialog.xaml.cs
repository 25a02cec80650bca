/*
 * Modal dialog that assigns an active subject to a fixed cycle and group, with the signed-in user
 * as the teacher. The subject list is loaded after the window appears. Save checks that a subject
 * is chosen and calls the group-subject service. It closes with DialogResult true only on success;
 * otherwise it stays open and shows a message.
 */
using System.Windows;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class AssignSubjectDialog : Window
{
    private readonly Guid _cycleId;
    private readonly Guid _groupId;

    public AssignSubjectDialog(Guid cycleId, Guid groupId)
    {
        _cycleId = cycleId;
        _groupId = groupId;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only subjects with Activa set are offered.
        CboMateria.ItemsSource = (await App.Services.SubjectService.GetAllAsync()).Where(s => s.Activa).ToList();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (CboMateria.SelectedItem is not Subject subject)
        {
            MessageBox.Show("Seleccione una materia.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The signed-in user becomes the teacher. When nobody is signed in, Guid.Empty is
            // passed.
            var teacherId = App.Services.Auth.CurrentUser?.Id ?? Guid.Empty;
            var (success, _, message) = await App.Services.GroupSubjectService.CreateAsync(_cycleId, _groupId, subject.Id, teacherId);
            if (!success)
            {
                MessageBox.Show(message ?? "Error al asignar la materia.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Catching here keeps any failure inside this async void handler, since no caller can
            // await it.
            MessageBox.Show($"Error al asignar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
