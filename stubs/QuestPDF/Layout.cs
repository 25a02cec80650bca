// Stand-in for QuestPDF (not served by any registry here): lays the tree out on pages and draws it with PdfSharpCore.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal record PageInfo(int Number, int Total);

internal sealed class Canvas(XGraphics graphics, TextStyle defaultStyle, PageInfo page)
{
    /// <summary>
    /// Every span is drawn in this one family, picked by operating system. QuestPDF's TextStyle can
    /// name a font family; the TextStyle in this stub has no such setting.
    /// </summary>
    private static readonly string FontFamily = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

    public XGraphics Graphics { get; } = graphics;
    public TextStyle DefaultStyle { get; } = defaultStyle;
    public PageInfo Page { get; } = page;

    public XFont Font(TextStyle style) => new(FontFamily, style.Size ?? DefaultStyle.Size ?? 12,
        style.IsBold ?? DefaultStyle.IsBold ?? false ? XFontStyle.Bold : XFontStyle.Regular);

    public XBrush Brush(TextStyle style) => new XSolidBrush(Color(style.Color ?? DefaultStyle.Color ?? "#000000"));

    /// <summary>
    /// Only the low 24 bits of the parsed number are used. An alpha byte in an eight-digit color is
    /// therefore dropped: "#80FF0000" becomes opaque red. A three-digit "#FFF" comes out as
    /// 0x000FFF, a blue, not white. QuestPDF reads both of these forms as it should.
    /// </summary>
    public static XColor Color(string hex)
    {
        var rgb = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }
}

internal abstract class Element
{
    public abstract float Measure(Canvas canvas, float width);
    public virtual float NaturalWidth(Canvas canvas, float width) => width;
    public abstract void Draw(Canvas canvas, float x, float y, float width, float height);

    /// <summary>Pieces of this element, one per page, each no taller than the room of a page where it can be split.</summary>
    public virtual IEnumerable<Element> Split(Canvas canvas, float width, float room) => [this];
}

internal class Container : Element, IContainer
{
    public Element? Child { get; set; }

    public override float Measure(Canvas canvas, float width) => Child?.Measure(canvas, width) ?? 0;
    public override float NaturalWidth(Canvas canvas, float width) => Child?.NaturalWidth(canvas, width) ?? 0;
    public override void Draw(Canvas canvas, float x, float y, float width, float height) => Child?.Draw(canvas, x, y, width, height);
    public override IEnumerable<Element> Split(Canvas canvas, float width, float room) =>
        Child?.Split(canvas, width, room) ?? [];
}

internal class Decoration
{
    public float Left, Top, Right, Bottom;
    public string? Background;
    public float? Align;
}

internal class DecoratedElement(Decoration decoration, Container inner) : Element
{
    private float Inner(float width) => Math.Max(0, width - decoration.Left - decoration.Right);

    public override float Measure(Canvas canvas, float width) =>
        decoration.Top + decoration.Bottom + inner.Measure(canvas, Inner(width));

    public override float NaturalWidth(Canvas canvas, float width) =>
        decoration.Left + decoration.Right + inner.NaturalWidth(canvas, Inner(width));

    public override void Draw(Canvas canvas, float x, float y, float width, float height)
    {
        if (decoration.Background != null)
            canvas.Graphics.DrawRectangle(new XSolidBrush(Canvas.Color(decoration.Background)), x, y, width, height);

        var innerWidth = Inner(width);
        var childWidth = decoration.Align is null ? innerWidth : Math.Min(innerWidth, inner.NaturalWidth(canvas, innerWidth));
        var childX = x + decoration.Left + (innerWidth - childWidth) * (decoration.Align ?? 0);
        inner.Draw(canvas, childX, y + decoration.Top, childWidth, height - decoration.Top - decoration.Bottom);
    }
}

/// <summary>
/// Only TableElement overrides Split, so a column, a row or a piece of text is never carried onto a
/// further page in this stub. Content taller than the room runs off the bottom of its page, whereas
/// QuestPDF moves column items onto following pages.
/// </summary>
internal class ColumnElement : Element
{
    public List<Container> Items { get; } = new();

    public override float Measure(Canvas canvas, float width) => Items.Sum(i => i.Measure(canvas, width));

    public override float NaturalWidth(Canvas canvas, float width) =>
        Items.Count == 0 ? 0 : Items.Max(i => i.NaturalWidth(canvas, width));

    public override void Draw(Canvas canvas, float x, float y, float width, float height)
    {
        foreach (var item in Items)
        {
            var itemHeight = item.Measure(canvas, width);
            item.Draw(canvas, x, y, width, itemHeight);
            y += itemHeight;
        }
    }
}

internal class RowElement : Element
{
    public List<(float Size, Container Item)> Items { get; } = new();

    private IEnumerable<(float X, float Width, Container Item)> Place(float x, float width)
    {
        var total = Items.Sum(i => i.Size);
        foreach (var (size, item) in Items)
        {
            var itemWidth = width * size / total;
            yield return (x, itemWidth, item);
            x += itemWidth;
        }
    }

    public override float Measure(Canvas canvas, float width) =>
        Place(0, width).Select(p => p.Item.Measure(canvas, p.Width)).DefaultIfEmpty(0).Max();

    public override void Draw(Canvas canvas, float x, float y, float width, float height)
    {
        foreach (var (itemX, itemWidth, item) in Place(x, width))
            item.Draw(canvas, itemX, y, itemWidth, height);
    }
}

internal class TableElement : Element
{
    public List<(bool Constant, float Size)> Columns { get; set; } = new();
    public List<Container> HeaderCells { get; set; } = new();
    public List<Container> Cells { get; set; } = new();

    private float[] Widths(float width)
    {
        var fixedWidth = Columns.Where(c => c.Constant).Sum(c => c.Size);
        var relative = Columns.Where(c => !c.Constant).Sum(c => c.Size);
        return Columns.Select(c => c.Constant ? c.Size : Math.Max(0, width - fixedWidth) * c.Size / relative).ToArray();
    }

    private IEnumerable<List<Container>> Rows(List<Container> cells) => cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList());

    private static float RowHeight(Canvas canvas, List<Container> row, float[] widths) =>
        row.Select((cell, i) => cell.Measure(canvas, widths[i])).DefaultIfEmpty(0).Max();

    public override float Measure(Canvas canvas, float width)
    {
        var widths = Widths(width);
        return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(canvas, r, widths));
    }

    public override void Draw(Canvas canvas, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var rowHeight = RowHeight(canvas, row, widths);
            var cellX = x;
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Draw(canvas, cellX, y, widths[i], rowHeight);
                cellX += widths[i];
            }
            y += rowHeight;
        }
    }

    // The rows flow onto further pages, each page repeating the header row.
    public override IEnumerable<Element> Split(Canvas canvas, float width, float room)
    {
        var widths = Widths(width);
        var headerHeight = Rows(HeaderCells).Sum(r => RowHeight(canvas, r, widths));
        var page = new List<Container>();
        var used = headerHeight;
        foreach (var row in Rows(Cells))
        {
            var rowHeight = RowHeight(canvas, row, widths);
            if (page.Count > 0 && used + rowHeight > room)
            {
                yield return Piece(page);
                page = new List<Container>();
                used = headerHeight;
            }
            page.AddRange(row);
            used += rowHeight;
        }
        yield return Piece(page);
    }

    private TableElement Piece(List<Container> cells) => new() { Columns = Columns, HeaderCells = HeaderCells, Cells = cells };
}

internal class LineElement : Element
{
    public float Thickness { get; set; }
    public string Color { get; set; } = "#000000";

    public override float Measure(Canvas canvas, float width) => Thickness;

    public override void Draw(Canvas canvas, float x, float y, float width, float height) =>
        canvas.Graphics.DrawLine(new XPen(Canvas.Color(Color), Thickness), x, y + Thickness / 2, x + width, y + Thickness / 2);
}

internal class TextElement : Element
{
    private readonly List<(Func<PageInfo, string> Text, TextStyle Style)> _spans = new();

    public TextSpanDescriptor Add(Func<PageInfo, string> text)
    {
        var span = new TextSpanDescriptor();
        _spans.Add((text, span.Style));
        return span;
    }

    private record Piece(string Text, XFont Font, XBrush Brush, double Width);

    // Words are laid out on lines no wider than the room given, wrapping between words.
    private List<List<Piece>> Lines(Canvas canvas, float width)
    {
        var lines = new List<List<Piece>> { new() };
        double lineWidth = 0;
        foreach (var (text, style) in _spans)
        {
            var font = canvas.Font(style);
            var brush = canvas.Brush(style);
            foreach (Match word in Regex.Matches(text(canvas.Page), @"\S+\s*|\s+"))
            {
                var wordWidth = canvas.Graphics.MeasureString(word.Value, font).Width;
                if (lines[^1].Count > 0 && lineWidth + canvas.Graphics.MeasureString(word.Value.TrimEnd(), font).Width > width)
                {
                    lines.Add(new List<Piece>());
                    lineWidth = 0;
                }
                lines[^1].Add(new Piece(word.Value, font, brush, wordWidth));
                lineWidth += wordWidth;
            }
        }
        return lines;
    }

    private float LineHeight(Canvas canvas, List<Piece> line) =>
        (float)(line.Count == 0 ? canvas.Font(new TextStyle()).GetHeight() : line.Max(p => p.Font.GetHeight()));

    public override float Measure(Canvas canvas, float width) => Lines(canvas, width).Sum(l => LineHeight(canvas, l));

    public override float NaturalWidth(Canvas canvas, float width) =>
        (float)Lines(canvas, width).Max(l => l.Sum(p => p.Width) - (l.Count > 0 ? TrailingSpace(canvas, l[^1]) : 0));

    private static double TrailingSpace(Canvas canvas, Piece piece) =>
        piece.Width - canvas.Graphics.MeasureString(piece.Text.TrimEnd(), piece.Font).Width;

    public override void Draw(Canvas canvas, float x, float y, float width, float height)
    {
        foreach (var line in Lines(canvas, width))
        {
            double pieceX = x;
            foreach (var piece in line)
            {
                canvas.Graphics.DrawString(piece.Text, piece.Font, piece.Brush, pieceX, y, XStringFormats.TopLeft);
                pieceX += piece.Width;
            }
            y += LineHeight(canvas, line);
        }
    }
}

internal static class PdfRenderer
{
    public static void Render(IEnumerable<PageDescriptor> descriptors, string filePath)
    {
        var measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var pages = new List<(PageDescriptor Page, Element Content, float HeaderHeight, float FooterHeight)>();
        foreach (var page in descriptors)
        {
            var canvas = new Canvas(measure, page.TextStyle, new PageInfo(0, 0));
            var width = page.PageSize.Width - 2 * page.MarginSize;
            var headerHeight = page.HeaderSlot.Measure(canvas, width);
            var footerHeight = page.FooterSlot.Measure(canvas, width);
            var room = page.PageSize.Height - 2 * page.MarginSize - headerHeight - footerHeight;
            foreach (var piece in page.ContentSlot.Split(canvas, width, room).DefaultIfEmpty(new Container()))
                pages.Add((page, piece, headerHeight, footerHeight));
        }

        using var document = new PdfDocument();
        for (int i = 0; i < pages.Count; i++)
        {
            var (page, content, headerHeight, footerHeight) = pages[i];
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            var canvas = new Canvas(graphics, page.TextStyle, new PageInfo(i + 1, pages.Count));

            if (page.Color != null)
                graphics.DrawRectangle(new XSolidBrush(Canvas.Color(page.Color)), 0, 0, page.PageSize.Width, page.PageSize.Height);

            var margin = page.MarginSize;
            var width = page.PageSize.Width - 2 * margin;
            page.HeaderSlot.Draw(canvas, margin, margin, width, headerHeight);
            content.Draw(canvas, margin, margin + headerHeight, width, content.Measure(canvas, width));
            page.FooterSlot.Draw(canvas, margin, page.PageSize.Height - margin - footerHeight, width, footerHeight);
        }
        document.Save(filePath);
    }
}
