using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

public class SubjectCatalogRow
{
    public Subject Subject { get; set; } = null!;
    public Guid Id => Subject.Id;
    public string Nombre => Subject.Nombre;
    public string CodigoDisplay => !string.IsNullOrWhiteSpace(Subject.Codigo) ? Subject.Codigo : "—";
    public string DescripcionDisplay => !string.IsNullOrWhiteSpace(Subject.Descripcion) ? Subject.Descripcion : "—";
    public bool Activa => Subject.Activa;
    public string EstadoTexto => Subject.Activa ? "Activa" : "Inactiva";
    public Style? BadgeStyle { get; set; }
}
