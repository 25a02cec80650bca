/*
 * Creates a new subject or edits the one passed to the constructor. On load it copies the subject
 * into the form, or leaves "active" checked for a new one. Saving trims the input, upper-cases the
 * code and requires a name. It then either writes the values into the given subject and updates
 * it, or creates one and applies an unchecked "active" box through a separate status toggle. Each
 * service failure keeps the dialog open, and callers read ResultSubject only when DialogResult is
 * true.
 */
using DalteTix.Domain.Entities;
using System;
using System.Windows;

namespace DalteTix.Presentation.Views.Dialogs;

public partial class SubjectEditDialog : Window
{
    private readonly Subject? _editingSubject;
    public Subject? ResultSubject { get; private set; }

    public SubjectEditDialog(Subject? subjectToEdit = null)
    {
        _editingSubject = subjectToEdit;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_editingSubject != null)
        {
            TxtTitulo.Text = "Editar Materia";
            Title = "DalteTix — Editar Materia";
            TxtNombre.Text = _editingSubject.Nombre;
            TxtCodigo.Text = _editingSubject.Codigo ?? "";
            TxtDescripcion.Text = _editingSubject.Descripcion ?? "";
            ChkActiva.IsChecked = _editingSubject.Activa;
        }
        else
        {
            TxtTitulo.Text = "Registrar Nueva Materia";
            Title = "DalteTix — Registrar Materia";
            ChkActiva.IsChecked = true;
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();
        // An empty code is stored as null; otherwise it is kept in upper case, so "mat1" becomes
        // "MAT1".
        string? codigo = string.IsNullOrWhiteSpace(TxtCodigo.Text) ? null : TxtCodigo.Text.Trim().ToUpperInvariant();
        string? descripcion = string.IsNullOrWhiteSpace(TxtDescripcion.Text) ? null : TxtDescripcion.Text.Trim();
        // IsChecked is nullable for three-state boxes, and null is treated as inactive.
        bool activa = ChkActiva.IsChecked ?? false;

        if (string.IsNullOrWhiteSpace(nombre))
        {
            MessageBox.Show("El nombre de la materia es obligatorio.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (_editingSubject != null)
            {
                _editingSubject.Nombre = nombre;
                _editingSubject.Codigo = codigo;
                _editingSubject.Descripcion = descripcion;
                _editingSubject.Activa = activa;

                // The subject's fields are already changed before this call, so the caller's
                // instance holds the new values even if the update reports failure.
                var (success, message) = await App.Services!.SubjectService.UpdateAsync(_editingSubject);
                if (!success)
                {
                    MessageBox.Show(message ?? "Error al actualizar la materia.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                ResultSubject = _editingSubject;
            }
            else
            {
                var (success, subject, message) = await App.Services!.SubjectService.CreateAsync(nombre, codigo, descripcion);
                if (!success || subject == null)
                {
                    MessageBox.Show(message ?? "Error al crear la materia.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // CreateAsync takes no active flag, so the unchecked state is applied with a
                // single toggle after creation.
                if (!activa) await App.Services!.SubjectService.ToggleStatusAsync(subject);
                ResultSubject = subject;
            }

            // Setting DialogResult to true reports success to the ShowDialog caller before the
            // window closes.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar materia: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
