/*
 * Checks the import and export paths of Services.ImportExport against real files written into the
 * test's own folder. A generated student template and hand-written CSV files are read back into
 * students and enrollments. Grade rows are written to an Excel sheet, read back with ClosedXML,
 * and to PDFs whose page counts are read with PdfSharpCore. Every test starts from the fresh
 * database ServiceTestBase builds, so the student and enrollment counts come only from what the
 * test imports.
 */
using ClosedXML.Excel;
using DalteTix.Infrastructure.Services;
using PdfSharpCore.Pdf.IO;

namespace DalteTix.Tests;

public class ImportExportTests : ServiceTestBase
{
    [Fact]
    public async Task The_template_and_a_csv_file_create_and_enroll_students_once_and_count_only_those_enrolled()
    {
        // The same cycle is used for the later CSV import into a second group, so a student
        // already enrolled in 1A runs into the active-enrollment check there.
        var (cycle, group) = await CycleAndGroupAsync();
        var template = Path.Combine(Folder, "plantilla.xlsx");
        Services.ImportExport.GenerateStudentTemplate(template);

        var fromTemplate = await Services.ImportExport.ImportStudentsAsync(template, cycle.Id, group.Id);
        // A freshly generated template gives two data rows and both are imported. The row for
        // 20260002 is read back to check how the full name is joined from its parts.
        Assert.Equal((2, 2), (fromTemplate.TotalRows, fromTemplate.ImportedCount));
        var maria = await Services.StudentService.GetByMatriculaAsync("20260002");
        Assert.Equal("María Elena Gómez Sánchez", maria!.NombreCompleto);

        // A blank row in the sheet: each error names the row where the sheet has it.
        using (var workbook = new XLWorkbook(template))
        {
            // Inserting an empty row below sheet row 2 moves the second sample row from row 3 to
            // row 4. Errors[1] names Fila 4, so errors count rows as they lie in the sheet.
            // Because Errors[1] is not a row 3 error, the blank row is skipped without an error of
            // its own.
            workbook.Worksheet(1).Row(2).InsertRowsBelow(1);
            workbook.Save();
        }
        var again = await Services.ImportExport.ImportStudentsAsync(template, cycle.Id, group.Id);
        Assert.StartsWith("Fila 4: El alumno ya está inscrito", again.Errors[1]);

        var other = await Services.GroupService.CreateAsync(cycle.Id, "2A", "2");
        var csv = Path.Combine(Folder, "alumnos.csv");
        // The header is row 1, so Pedro is row 2, the row with only a matrícula is row 3, and
        // 20260001 is row 4. 20260001 is already enrolled in 1A of this cycle.
        File.WriteAllText(csv, "Matrícula,Nombre,Apellido Paterno,Apellido Materno\n" +
                               "20260003,Pedro,Ruiz,Luna\n" +
                               "20260004,,,\n" +
                               "20260001,Juan Carlos,Pérez,López\n");
        var fromCsv = await Services.ImportExport.ImportStudentsAsync(csv, cycle.Id, other.Id);

        // Three rows are read but only Pedro is imported. The single error is for row 4, so the
        // nameless row 3 is skipped silently.
        Assert.Equal((3, 1), (fromCsv.TotalRows, fromCsv.ImportedCount));
        Assert.StartsWith("Fila 4: El alumno ya tiene una inscripción activa", Assert.Single(fromCsv.Errors));
        // The two template students plus 20260003 make three, so neither the nameless row nor the
        // refused row created a student.
        Assert.Equal(3, (await Services.StudentService.GetAllAsync()).Count());
        Assert.Single(await Services.EnrollmentService.GetByGroupAsync(other.Id));
        // 1A still holds both template enrollments, so the refused row did not move 20260001 out
        // of it.
        Assert.Equal(2, (await Services.EnrollmentService.GetByGroupAsync(group.Id)).Count());

        // Primer and Segundo Apellido headers are accepted in place of Paterno and Materno, as the
        // joined full name read back shows.
        File.WriteAllText(csv, "Matrícula,Nombre,Primer Apellido,Segundo Apellido\n20260005,Rosa,Vega,Mora\n");
        Assert.Equal(1, (await Services.ImportExport.ImportStudentsAsync(csv, cycle.Id, other.Id)).ImportedCount);
        Assert.Equal("Rosa Vega Mora", (await Services.StudentService.GetByMatriculaAsync("20260005"))!.NombreCompleto);
    }

    /// <summary>
    /// Matrículas run 20260001 upward. Odd i get Reprobado, so the third row is Reprobado, which
    /// the Excel assertion relies on.
    /// </summary>
    private static List<GradeExportRow> Rows(int count) => Enumerable.Range(1, count).Select(i => new GradeExportRow
    {
        Matricula = $"2026{i:D4}", NombreCompleto = $"Alumno Número {i} Apellido Paterno Apellido Materno",
        P1 = "8.0", P2 = "7.5", P3 = "9.0", Final = "8.2", Estado = i % 2 == 0 ? "Aprobado" : "Reprobado"
    }).ToList();

    [Fact]
    public void Grades_export_to_excel_and_to_a_pdf_whose_rows_flow_onto_more_pages()
    {
        var excel = Path.Combine(Folder, "calificaciones.xlsx");
        Services.ImportExport.ExportGradesToExcel(excel, "1A - Matemáticas", "2026-2027", Rows(3));
        using (var workbook = new XLWorkbook(excel))
        {
            var ws = workbook.Worksheet("Calificaciones");
            // Column headers are on sheet row 4, so data starts on row 5 and the third data row,
            // 20260003, is row 7. Column 6 holds the final grade and column 7 the state.
            Assert.Equal("Calificación Final", ws.Cell(4, 6).GetString());
            Assert.Equal(("20260003", "8.2", "Reprobado"), (ws.Cell(7, 1).GetString(), ws.Cell(7, 6).GetString(), ws.Cell(7, 7).GetString()));
        }

        var shortPdf = Path.Combine(Folder, "corto.pdf");
        var longPdf = Path.Combine(Folder, "largo.pdf");
        Services.ImportExport.ExportGradesToPdf(shortPdf, "1A - Matemáticas", "2026-2027", Rows(5));
        Services.ImportExport.ExportGradesToPdf(longPdf, "1A - Matemáticas", "2026-2027", Rows(120));

        Assert.Equal(1, PdfReader.Open(shortPdf, PdfDocumentOpenMode.Import).PageCount);
        // Five rows fit on one page, while 120 rows must spill onto at least three pages. The
        // range 3 to 10 accepts any page count in between rather than one exact layout.
        Assert.InRange(PdfReader.Open(longPdf, PdfDocumentOpenMode.Import).PageCount, 3, 10);
    }
}
