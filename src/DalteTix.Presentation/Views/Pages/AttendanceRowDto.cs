/*
 * Holds one student's row for an attendance grid and raises PropertyChanged when its attendance
 * value or note changes, so a bound view updates.
 */
using System.ComponentModel;

namespace DalteTix.Presentation.Views.Pages;

public class AttendanceRowDto : INotifyPropertyChanged
{
    public Guid StudentId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    /// <summary>
    /// Rows start as "Asistencia" until a value is set.
    /// </summary>
    private string _valor = "Asistencia";
    public string Valor { get => _valor; set { _valor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Valor))); } }
    private string? _observacion;
    public string? Observacion { get => _observacion; set { _observacion = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Observacion))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
