using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

public partial class PartialDetailPage : Page
{
    private readonly Guid _studentId;
    private readonly Guid _groupSubjectId;

    public PartialDetailPage(Guid studentId, Guid groupSubjectId)
    {
        _studentId = studentId;
        _groupSubjectId = groupSubjectId;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var st = await App.Services.Students.GetByIdAsync(_studentId);
        if (st is not null)
            TxtStudentName.Text = $"{st.NombreCompleto} — {st.Matricula}";
    }

    private void OnApplyRecovery(object sender, RoutedEventArgs e)
    {
    }
}
