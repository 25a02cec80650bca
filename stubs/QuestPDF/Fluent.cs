// Stand-in for QuestPDF (not served by any registry here): the fluent calls that DalteTix makes, building a layout tree.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public class Document
{
    private readonly List<PageDescriptor> _pages = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public void GeneratePdf(string filePath) => PdfRenderer.Render(_pages, filePath);
}

internal sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = pages;
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginSize { get; private set; }
    internal string? Color { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => MarginSize = value;
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(new TextStyle());
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    public IContainer Item()
    {
        var item = new Container();
        Element.Items.Add(item);
        return item;
    }
}

public class RowDescriptor
{
    internal RowElement Element { get; } = new();

    public IContainer RelativeItem(float size = 1)
    {
        var item = new Container();
        Element.Items.Add((size, item));
        return item;
    }
}

public class TableColumnsDefinitionDescriptor
{
    internal List<(bool Constant, float Size)> Columns { get; } = new();

    public void ConstantColumn(float width) => Columns.Add((true, width));
    public void RelativeColumn(float size = 1) => Columns.Add((false, size));
}

public class TableCellDescriptor
{
    internal List<Container> Cells { get; } = new();

    public IContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

public class TableDescriptor
{
    internal TableElement Element { get; } = new();
    private readonly TableCellDescriptor _body = new();

    public TableDescriptor() => Element.Cells = _body.Cells;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var columns = new TableColumnsDefinitionDescriptor();
        handler(columns);
        Element.Columns = columns.Columns;
    }

    public void Header(Action<TableCellDescriptor> handler)
    {
        var header = new TableCellDescriptor();
        handler(header);
        Element.HeaderCells = header.Cells;
    }

    public IContainer Cell() => _body.Cell();
}

public class TextSpanDescriptor
{
    internal TextStyle Style { get; } = new();

    public TextSpanDescriptor FontSize(float value) { Style.Size = value; return this; }
    public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
    /// <summary>
    /// This stub draws semi-bold text as bold, whereas QuestPDF gives it a semi-bold weight between
    /// regular and bold.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor FontColor(string color) { Style.Color = color; return this; }
}

public class TextDescriptor
{
    internal TextElement Element { get; } = new();

    public TextSpanDescriptor Span(string text) => Element.Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Element.Add(page => page.Number.ToString());
    public TextSpanDescriptor TotalPages() => Element.Add(page => page.Total.ToString());
}

public class LineDescriptor
{
    internal LineElement Element { get; }

    internal LineDescriptor(LineElement element) => Element = element;

    public LineDescriptor LineColor(string color) { Element.Color = color; return this; }
}

public static class ContainerExtensions
{
    /// <summary>
    /// Wrap and Place both overwrite any child the container already has, so a second call on the
    /// same container silently drops the first one. QuestPDF instead throws when a single-child
    /// container is given a second child.
    /// </summary>
    private static IContainer Wrap(IContainer container, Decoration decoration)
    {
        var inner = new Container();
        ((Container)container).Child = new DecoratedElement(decoration, inner);
        return inner;
    }

    private static T Place<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    public static IContainer Padding(this IContainer container, float value) =>
        Wrap(container, new Decoration { Left = value, Top = value, Right = value, Bottom = value });

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Wrap(container, new Decoration { Top = value, Bottom = value });

    public static IContainer Background(this IContainer container, string color) =>
        Wrap(container, new Decoration { Background = color });

    public static IContainer AlignCenter(this IContainer container) =>
        Wrap(container, new Decoration { Align = 0.5f });

    public static IContainer AlignRight(this IContainer container) =>
        Wrap(container, new Decoration { Align = 1f });

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Place(container, column.Element);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Place(container, row.Element);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Place(container, table.Element);
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        new(Place(container, new LineElement { Thickness = thickness }));

    public static TextSpanDescriptor Text(this IContainer container, string? text) =>
        Place(container, new TextElement()).Add(_ => text ?? "");

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Place(container, text.Element);
    }
}
