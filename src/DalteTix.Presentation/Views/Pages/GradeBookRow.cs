/*
 * Display row for the grade book: one student in one GroupSubject, with three partial columns, a
 * final column and a status, all held as text.
 */
namespace DalteTix.Presentation.Views.Pages;

public class GradeBookRow
{
    public Guid StudentId { get; set; }
    public Guid GroupSubjectId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    public string P1Display { get; set; } = string.Empty;
    public string P2Display { get; set; } = string.Empty;
    public string P3Display { get; set; } = string.Empty;
    public string FinalDisplay { get; set; } = "—";
    /// <summary>
    /// The numeric final grade, kept next to FinalDisplay, which defaults to a dash.
    /// </summary>
    public decimal? FinalEffective { get; set; }
    public string Status { get; set; } = string.Empty;
}
