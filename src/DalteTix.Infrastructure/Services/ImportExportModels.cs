/*
 * Plain data carriers for import and export: ImportResult tallies row counts and collected error
 * messages, while GradeExportRow holds one student's grades as text, "-" when unset.
 */
namespace DalteTix.Infrastructure.Services;

public class ImportResult
{
    public int TotalRows { get; set; }
    public int ImportedCount { get; set; }
    public List<string> Errors { get; set; } = new();
}

public class GradeExportRow
{
    public string Matricula { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public string P1 { get; set; } = "-";
    public string P2 { get; set; } = "-";
    public string P3 { get; set; } = "-";
    public string Final { get; set; } = "-";
    public string Estado { get; set; } = "-";
}
