/*
 * Editable grid row for one student's activity grade; only the grade text raises change
 * notification.
 */
using System.ComponentModel;

namespace DalteTix.Presentation.Views.Pages;

public class ActivityGradeRowDto : INotifyPropertyChanged
{
    public Guid StudentId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    private string _calificacionTexto = string.Empty;
    /// <summary>
    /// Raises PropertyChanged on every set, even when the value has not changed, so bound views
    /// refresh.
    /// </summary>
    public string CalificacionTexto { get => _calificacionTexto; set { _calificacionTexto = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalificacionTexto))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
