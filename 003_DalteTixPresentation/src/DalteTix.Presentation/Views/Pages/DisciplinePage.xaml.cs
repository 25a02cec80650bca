namespace DalteTix.Presentation.Views.Pages;

public class DisciplineGridRow
{
    public string Matricula { get; set; } = "";
    public string NombreAlumno { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal Penalidad { get; set; }
    public string? Observacion { get; set; }
}
