/*
 * Creates a new student or edits the one passed to the constructor. On load it lists every
 * StudentStatus value and the groups of the active school cycle. It then either copies the edited
 * student into the text boxes and hides the group panel, or suggests a matrícula for a new record.
 * Saving checks the required fields. It then writes them back into the given student and updates
 * it, or creates a student and, if a group was picked, enrolls it in that group and the group's
 * cycle. Callers read ResultStudent once DialogResult is true.
 */
using DalteTix.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class StudentEditDialog : Window
{
    /// <summary>
    /// Null means create mode; every branch in OnLoaded and OnSave is chosen by this field.
    /// </summary>
    private readonly Student? _editingStudent;
    public Student? ResultStudent { get; private set; }
    private List<Group> _groups = new List<Group>();

    public StudentEditDialog(Student? studentToEdit = null)
    {
        _editingStudent = studentToEdit;
        InitializeComponent();
        // Data loading waits for Loaded so the combo boxes and text boxes exist before they are
        // filled.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        CboEstado.ItemsSource = Enum.GetValues<StudentStatus>();

        try
        {
            var cycle = await App.Services!.SchoolCycleService.GetActiveAsync();
            // With no active cycle the group combo stays empty, so a new student is saved without
            // enrollment.
            if (cycle != null)
            {
                _groups = (await App.Services.GroupService.GetByCycleAsync(cycle.Id)).ToList();
                CboGrupo.ItemsSource = _groups;
                CboGrupo.DisplayMemberPath = "Nombre";
            }
        }
        catch (Exception ex)
        {
            // A failed group load only shows a message; the method goes on and still fills the
            // form.
            MessageBox.Show($"Error al cargar grupos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        if (_editingStudent != null)
        {
            TxtTitulo.Text = "Editar Alumno";
            Title = "DalteTix — Editar Alumno";
            TxtMatricula.Text = _editingStudent.Matricula;
            TxtNombre.Text = _editingStudent.Nombre;
            TxtPaterno.Text = _editingStudent.ApellidoPaterno;
            TxtMaterno.Text = _editingStudent.ApellidoMaterno ?? "";
            TxtCurp.Text = _editingStudent.CURP ?? "";
            TxtTelefono.Text = _editingStudent.Telefono ?? "";
            TxtTutor.Text = _editingStudent.ContactoTutor ?? "";
            CboEstado.SelectedItem = _editingStudent.Estado;
            // The panel is hidden when editing because the edit branch of OnSave never enrolls.
            PanelGrupo.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtTitulo.Text = "Registrar Nuevo Alumno";
            Title = "DalteTix — Registrar Alumno";
            // The suggestion is "ALU" plus ten digits down to the minute, so two dialogs opened in
            // the same minute suggest the same value.
            TxtMatricula.Text = $"ALU{DateTime.Now:yyMMddHHmm}";
            CboEstado.SelectedItem = StudentStatus.Activo;
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string matricula = TxtMatricula.Text.Trim();
        string nombre = TxtNombre.Text.Trim();
        string paterno = TxtPaterno.Text.Trim();
        // Blank optional fields become null rather than empty strings.
        string? materno = string.IsNullOrWhiteSpace(TxtMaterno.Text) ? null : TxtMaterno.Text.Trim();
        string? curp = string.IsNullOrWhiteSpace(TxtCurp.Text) ? null : TxtCurp.Text.Trim().ToUpperInvariant();
        string? telefono = string.IsNullOrWhiteSpace(TxtTelefono.Text) ? null : TxtTelefono.Text.Trim();
        string? tutor = string.IsNullOrWhiteSpace(TxtTutor.Text) ? null : TxtTutor.Text.Trim();
        // With nothing selected the status falls back to Activo.
        var estado = CboEstado.SelectedItem is StudentStatus s ? s : StudentStatus.Activo;

        // The checks use the trimmed values, so input made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(matricula) || string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(paterno))
        {
            MessageBox.Show("Matrícula, Nombre y Primer Apellido son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (_editingStudent != null)
            {
                _editingStudent.Matricula = matricula;
                _editingStudent.Nombre = nombre;
                _editingStudent.ApellidoPaterno = paterno;
                _editingStudent.ApellidoMaterno = materno;
                _editingStudent.CURP = curp;
                _editingStudent.Telefono = telefono;
                _editingStudent.ContactoTutor = tutor;
                _editingStudent.Estado = estado;

                await App.Services!.StudentService.UpdateAsync(_editingStudent);
                ResultStudent = _editingStudent;
            }
            else
            {
                var (success, student, message) = await App.Services!.StudentService.CreateAsync(
                    matricula, nombre, paterno, materno, curp, telefono, tutor);

                if (!success || student == null)
                {
                    // On failure the dialog stays open and shows the service's message when there
                    // is one.
                    MessageBox.Show(message ?? "Error al registrar alumno.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                ResultStudent = student;

                var selectedGroup = CboGrupo.SelectedItem as Group;
                if (selectedGroup != null)
                {
                    // Enrollment uses the group's own cycle id. If this call throws, the student
                    // already exists and ResultStudent is set, but the dialog stays open.
                    await App.Services.EnrollmentService.EnrollAsync(ResultStudent.Id, selectedGroup.Id, selectedGroup.CicloEscolarId);
                }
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
