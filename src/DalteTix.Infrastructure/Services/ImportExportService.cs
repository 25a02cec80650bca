/*
 * Imports student rosters from CSV or Excel into one group and school cycle, and writes grade
 * lists to Excel or PDF plus a sample roster workbook. Import picks a reader by file extension,
 * maps header text to matricula, name and surname fields, creates a student only when no record
 * with that matricula exists, then enrolls the student. Per-row failures are collected in an
 * ImportResult and the loop moves on. The export methods only lay out GradeExportRow values they
 * are given. The constructor sets the QuestPDF settings that ExportGradesToPdf relies on.
 */
using ClosedXML.Excel;
using CsvHelper;
using System.Globalization;
using DalteTix.Domain.Entities;
using DalteTix.Application.Services;
using DalteTix.Application.Interfaces;
using System.Collections;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DalteTix.Infrastructure.Services;

public class ImportExportService
{
    private readonly StudentService _studentService;
    private readonly EnrollmentService _enrollmentService;
    private readonly IStudentRepository _students;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public ImportExportService(
        StudentService studentService,
        EnrollmentService enrollmentService,
        IStudentRepository students,
        IAuditRepository audit,
        AuthService auth)
    {
        _studentService = studentService;
        _enrollmentService = enrollmentService;
        _students = students;
        _audit = audit;
        _auth = auth;

        // QuestPDF license setup
        QuestPDF.Settings.License = LicenseType.Professional;
        // QuestPDF.Settings is static and process-wide, so every new instance writes the same
        // values again.
        QuestPDF.Settings.UseSystemFonts = true;
    }

    /// <summary>
    /// The extension is lower-cased, so ".CSV" also goes to the CSV reader. Any other extension, or
    /// none at all, goes to ClosedXML, and an exception from opening the file is not caught here.
    /// </summary>
    public async Task<ImportResult> ImportStudentsAsync(string filePath, Guid cycleId, Guid groupId)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".csv")
        {
            return await ImportFromCsvAsync(filePath, cycleId, groupId);
        }
        else
        {
            return await ImportFromXlsxAsync(filePath, cycleId, groupId);
        }
    }

    /// <summary>
    /// Only the first worksheet is read, and row 1 is treated as the header row.
    /// </summary>
    private async Task<ImportResult> ImportFromXlsxAsync(string filePath, Guid cycleId, Guid groupId)
    {
        var result = new ImportResult();
        using var workbook = new XLWorkbook(filePath);
        var worksheet = workbook.Worksheets.FirstOrDefault();
        if (worksheet == null)
        {
            result.Errors.Add("El archivo Excel no contiene hojas de cálculo.");
            return result;
        }

        var headerRow = worksheet.Row(1);
        // -1 means "not found". Columns are 1-based, so the reads below check for a value greater
        // than 0.
        int colMatricula = -1, colNombre = -1, colPaterno = -1, colMaterno = -1;

        // If row 1 is empty, LastCellUsed() is null and the lifted comparison is false. The loop
        // then does not run, and the fallback mapping below applies.
        for (int i = 1; i <= headerRow.LastCellUsed()?.Address.ColumnNumber; i++)
        {
            var header = headerRow.Cell(i).GetString().Trim().ToLowerInvariant();
            // The first matching branch wins, and a later header that matches the same rule
            // replaces the earlier column. The "apellido" exclusion matters because "apellido"
            // itself contains "id", so without it "Primer Apellido" would be taken as the
            // matricula column.
            if (header.Contains("matr") || header.Contains("control") || (header.Contains("id") && !header.Contains("apellido"))) colMatricula = i;
            else if (header.Contains("paterno") || header.Contains("primer apellido")) colPaterno = i;
            else if (header.Contains("materno") || header.Contains("segundo apellido")) colMaterno = i;
            else if (header.Contains("nombre")) colNombre = i;
        }

        // Default fallback mapping if headers are completely unrecognized
        if (colNombre == -1 && colMatricula == -1)
        {
            // This mapping also replaces any surname column found above, and it leaves the second
            // surname unmapped.
            colMatricula = 1;
            colNombre = 2;
            colPaterno = 3;
        }

        // RowsUsed skips blank rows, and Skip(1) drops the first used row, which is the header
        // when it is in row 1.
        var rows = worksheet.RowsUsed().Skip(1);
        int rowIdx = 1;

        foreach (var row in rows)
        {
            // Errors report the real sheet row number, so they point at the row the user sees in
            // Excel.
            rowIdx = row.RowNumber();
            result.TotalRows++;

            // With no matricula column, a placeholder is built from the running count. The third
            // row read gets "M0003", and skipped rows still advance the count.
            var matricula = colMatricula > 0 ? row.Cell(colMatricula).GetString().Trim() : $"M{result.TotalRows:D4}";
            var nombre = colNombre > 0 ? row.Cell(colNombre).GetString().Trim() : "";
            var paterno = colPaterno > 0 ? row.Cell(colPaterno).GetString().Trim() : "";
            var materno = colMaterno > 0 ? row.Cell(colMaterno).GetString().Trim() : "";

            // A row with neither a name nor a first surname is counted in TotalRows but produces
            // no import and no error.
            if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(paterno))
                continue;

            // The value is "ALU" plus six random hex digits. It is new on every run, so the lookup
            // below will not match the same row from an earlier import.
            if (string.IsNullOrWhiteSpace(matricula))
                matricula = "ALU" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();

            if (string.IsNullOrWhiteSpace(paterno) && !string.IsNullOrWhiteSpace(nombre))
            {
                // A full name in one cell is split on spaces. "X Y Z W" gives nombre "X", paterno
                // "Y" and materno "Z", and "W" is dropped.
                var parts = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    nombre = parts[0];
                    paterno = parts[1];
                    materno = parts.Length > 2 ? parts[2] : "";
                }
                else
                {
                    // A single-word name gets the literal surname "Alumno".
                    paterno = "Alumno";
                }
            }

            try
            {
                // Create or skip student
                var existing = await _students.GetByMatriculaAsync(matricula);
                Student student;
                // A student who already exists is reused as is, and names from the file do not
                // update it.
                if (existing == null)
                {
                    var create = await _studentService.CreateAsync(matricula, nombre, paterno, materno);
                    // When creation fails, CreateAsync's message is recorded and the row is not
                    // enrolled.
                    if (!create.Success || create.Student == null)
                    {
                        result.Errors.Add($"Fila {rowIdx}: {create.Message}");
                        continue;
                    }
                    student = create.Student;
                }
                else
                {
                    student = existing;
                }

                // Enroll into group
                var enroll = await _enrollmentService.EnrollAsync(student.Id, groupId, cycleId);
                // ImportedCount counts only rows whose student was found or created and then
                // enrolled without error.
                if (!enroll.ok)
                {
                    result.Errors.Add($"Fila {rowIdx}: {enroll.error}");
                    continue;
                }
                result.ImportedCount++;
            }
            catch (Exception ex)
            {
                // An exception from any row is recorded with its matricula, and the loop goes on
                // to the next row.
                result.Errors.Add($"Fila {rowIdx} ({matricula}): {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// The CSV path maps headers on its own. Unlike the Excel path, it has no "control" header
    /// rule, no positional fallback and no splitting of full names.
    /// </summary>
    private async Task<ImportResult> ImportFromCsvAsync(string filePath, Guid cycleId, Guid groupId)
    {
        var result = new ImportResult();
        using var reader = new StreamReader(filePath);
        // Setting MissingFieldFound and HeaderValidated to null turns off CsvHelper's exceptions
        // for short rows and for headers that do not match a record type.
        using var csv = new CsvReader(reader, new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            HeaderValidated = null
        });

        // Dynamic records come back as ExpandoObjects, which is why the cast to IDictionary below
        // works. ToList reads the whole file before any repository call.
        var records = csv.GetRecords<dynamic>().ToList();
        // The counter is incremented before use, so the first record is reported as row 2, the
        // line after the header.
        int rowIdx = 1;

        foreach (var record in records)
        {
            rowIdx++;
            result.TotalRows++;

            var dict = (IDictionary<string, object>)record;
            string matricula = "";
            string nombre = "";
            string paterno = "";
            string materno = "";

            foreach (var kvp in dict)
            {
                var h = kvp.Key.ToLowerInvariant();
                var v = kvp.Value?.ToString()?.Trim() ?? "";
                // A later column that matches the same rule overwrites an earlier one, because
                // every key/value pair is visited.
                if (h.Contains("matr") || (h.Contains("id") && !h.Contains("apellido"))) matricula = v;
                else if (h.Contains("paterno") || h.Contains("primer apellido")) paterno = v;
                else if (h.Contains("materno") || h.Contains("segundo apellido")) materno = v;
                else if (h.Contains("nombre")) nombre = v;
            }

            if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(paterno)) continue;
            if (string.IsNullOrWhiteSpace(matricula)) matricula = "ALU" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            // Unlike the Excel path, a missing first surname always becomes "Alumno", even when
            // the name holds several words.
            if (string.IsNullOrWhiteSpace(paterno)) paterno = "Alumno";

            try
            {
                var existing = await _students.GetByMatriculaAsync(matricula);
                Student student;
                if (existing == null)
                {
                    var create = await _studentService.CreateAsync(matricula, nombre, paterno, materno);
                    if (!create.Success || create.Student == null)
                    {
                        result.Errors.Add($"Fila {rowIdx}: {create.Message}");
                        continue;
                    }
                    student = create.Student;
                }
                else
                {
                    student = existing;
                }

                var enroll = await _enrollmentService.EnrollAsync(student.Id, groupId, cycleId);
                if (!enroll.ok)
                {
                    result.Errors.Add($"Fila {rowIdx}: {enroll.error}");
                    continue;
                }
                result.ImportedCount++;
            }
            catch (Exception ex)
            {
                // Unlike the Excel path, this message does not include the matricula.
                result.Errors.Add($"Fila {rowIdx}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// The sheet has a title in row 1, a subtitle in row 2, an empty row 3, column headers in row 4
    /// and data from row 5.
    /// </summary>
    public void ExportGradesToExcel(string filePath, string groupName, string cycleName, IEnumerable<GradeExportRow> rows)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Calificaciones");

        // Header Title
        ws.Cell(1, 1).Value = "DalteTix — Reporte de Calificaciones";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 16;
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.FromArgb(37, 99, 235);

        // DateTime.Now stamps the local machine time when the file is exported.
        ws.Cell(2, 1).Value = $"Grupo: {groupName} | Ciclo Escolar: {cycleName} | Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
        ws.Cell(2, 1).Style.Font.FontSize = 11;
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromArgb(100, 116, 139);

        // Table Headers
        string[] headers = { "Matrícula", "Nombre Completo", "Parcial 1", "Parcial 2", "Parcial 3", "Calificación Final", "Estado" };
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(22, 27, 39);
            // Text columns (0 and 1) stay left-aligned, and grade and status columns are centered.
            cell.Style.Alignment.Horizontal = i >= 2 ? XLAlignmentHorizontalValues.Center : XLAlignmentHorizontalValues.Left;
        }

        int currentRow = 5;
        foreach (var row in rows)
        {
            ws.Cell(currentRow, 1).Value = row.Matricula;
            ws.Cell(currentRow, 2).Value = row.NombreCompleto;
            ws.Cell(currentRow, 3).Value = row.P1;
            ws.Cell(currentRow, 4).Value = row.P2;
            ws.Cell(currentRow, 5).Value = row.P3;
            ws.Cell(currentRow, 6).Value = row.Final;
            ws.Cell(currentRow, 7).Value = row.Estado;

            // Cell alignments
            for (int col = 3; col <= 7; col++)
            {
                ws.Cell(currentRow, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // Highlight alternating rows
            if (currentRow % 2 == 0)
            {
                // Shading follows the sheet row number, so the first data row (row 5) is plain and
                // the second (row 6) is shaded.
                ws.Range(currentRow, 1, currentRow, 7).Style.Fill.BackgroundColor = XLColor.FromArgb(248, 250, 252);
            }

            // Color status text
            if (row.Estado == "Aprobado")
                ws.Cell(currentRow, 7).Style.Font.FontColor = XLColor.FromArgb(16, 185, 129);
            else if (row.Estado == "Reprobado")
                ws.Cell(currentRow, 7).Style.Font.FontColor = XLColor.FromArgb(239, 68, 68);

            currentRow++;
        }

        // Column widths are fitted after all rows are written, so they take the widest value,
        // header or data.
        ws.Columns().AdjustToContents();
        // SaveAs writes the workbook to filePath.
        workbook.SaveAs(filePath);
    }

    public void ExportGradesToPdf(string filePath, string groupName, string cycleName, IEnumerable<GradeExportRow> rows)
    {
        // The rows are put in a list once, before the document layout code runs over them.
        var rowList = rows.ToList();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("DalteTix — Sistema de Evaluación Escolar").FontSize(16).Bold().FontColor("#1D4ED8");
                            c.Item().Text($"Reporte Oficial de Calificaciones — {groupName}").FontSize(12).SemiBold().FontColor("#334155");
                            c.Item().Text($"Ciclo Escolar: {cycleName} | Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(9).FontColor("#64748B");
                        });
                    });
                    // The horizontal rule separates the header text from the table on every page.
                    col.Item().PaddingVertical(8).LineHorizontal(1).LineColor("#CBD5E1");
                });

                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The matricula column is fixed at 90 points. The other columns share the
                        // rest of the width in the ratio 3:1:1:1:1.2:1.2, out of 8.4 units, so the
                        // name gets about 36% of it.
                        columns.ConstantColumn(90);   // Matrícula
                        columns.RelativeColumn(3);    // Nombre Completo
                        columns.RelativeColumn(1);    // P1
                        columns.RelativeColumn(1);    // P2
                        columns.RelativeColumn(1);    // P3
                        columns.RelativeColumn(1.2f); // Final
                        columns.RelativeColumn(1.2f); // Estado
                    });

                    // The table header repeats at the top of each page when the table runs over
                    // several pages.
                    table.Header(header =>
                    {
                        header.Cell().Background("#1E293B").Padding(6).Text("Matrícula").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).Text("Nombre Completo").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).AlignCenter().Text("P1").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).AlignCenter().Text("P2").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).AlignCenter().Text("P3").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).AlignCenter().Text("Final").FontColor(Colors.White).Bold();
                        header.Cell().Background("#1E293B").Padding(6).AlignCenter().Text("Estado").FontColor(Colors.White).Bold();
                    });

                    bool isOdd = false;
                    foreach (var row in rowList)
                    {
                        var bgColor = isOdd ? "#F8FAFC" : "#FFFFFF";
                        // Cells fill the seven columns left to right, so each pass must add
                        // exactly seven cells or later rows shift.
                        table.Cell().Background(bgColor).Padding(5).Text(row.Matricula);
                        table.Cell().Background(bgColor).Padding(5).Text(row.NombreCompleto);
                        table.Cell().Background(bgColor).Padding(5).AlignCenter().Text(row.P1);
                        table.Cell().Background(bgColor).Padding(5).AlignCenter().Text(row.P2);
                        table.Cell().Background(bgColor).Padding(5).AlignCenter().Text(row.P3);
                        table.Cell().Background(bgColor).Padding(5).AlignCenter().Text(row.Final).Bold();

                        // Status matching is exact and case-sensitive. Any other value is drawn in
                        // gray.
                        var statusColor = row.Estado == "Aprobado" ? "#16A34A" : (row.Estado == "Reprobado" ? "#DC2626" : "#475569");
                        table.Cell().Background(bgColor).Padding(5).AlignCenter().Text(row.Estado).Bold().FontColor(statusColor);

                        isOdd = !isOdd;
                    }
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Generado por DalteTix — Calificaciones Offline-First").FontSize(8).FontColor("#94A3B8");
                    // The footer shows the current page number and the total page count on each
                    // page.
                    r.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Página ");
                        x.CurrentPageNumber();
                        x.Span(" de ");
                        x.TotalPages();
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Writes a sample workbook whose headers match the import rules: "Matrícula" maps to
    /// matricula, "Nombre" to the name, and the two "Apellido" headers to the surnames. The CURP
    /// column matches no rule, so import ignores it.
    /// </summary>
    public void GenerateStudentTemplate(string filePath)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Alumnos");
        ws.Cell(1, 1).Value = "Matrícula";
        ws.Cell(1, 2).Value = "Nombre";
        ws.Cell(1, 3).Value = "Primer Apellido";
        ws.Cell(1, 4).Value = "Segundo Apellido";
        ws.Cell(1, 5).Value = "CURP";

        // Only the five header cells get the blue bold style.
        var headerRange = ws.Range(1, 1, 1, 5);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(37, 99, 235);
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Default sample rows
        ws.Cell(2, 1).Value = "20260001";
        // The two sample rows show the expected format of one student per row, with the given
        // names in a single cell.
        ws.Cell(2, 2).Value = "Juan Carlos";
        ws.Cell(2, 3).Value = "Pérez";
        ws.Cell(2, 4).Value = "López";
        ws.Cell(2, 5).Value = "PELJ060101HDFRRN01";

        ws.Cell(3, 1).Value = "20260002";
        ws.Cell(3, 2).Value = "María Elena";
        ws.Cell(3, 3).Value = "Gómez";
        ws.Cell(3, 4).Value = "Sánchez";
        ws.Cell(3, 5).Value = "GOSM060202MDFRRN02";

        // Column widths are fitted to the headers and sample values before saving.
        ws.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }
}
