// Stand-in for QuestPDF (not served by the package registry) that draws with PdfSharpCore; written from
// the calls made by DalbeDor.App's Services/PdfService.cs. The fluent API: container extensions and descriptors.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    static T Put<T>(IContainer c, T e) where T : Element => ((Container)c).Set(e);
    static IContainer Wrap(IContainer c, Wrap e) => Put(c, e).Slot;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler) =>
        handler(new LayersDescriptor(Put(container, new LayersEl())));

    public static IContainer AlignLeft(this IContainer c) => Wrap(c, new AlignEl(0, null));
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignEl(0.5f, null));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignEl(1, null));
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignEl(null, 0.5f));
    public static IContainer AlignBottom(this IContainer c) => Wrap(c, new AlignEl(null, 1));
    public static IContainer TranslateX(this IContainer c, float value) => Wrap(c, new TranslateEl(value, 0));
    public static IContainer TranslateY(this IContainer c, float value) => Wrap(c, new TranslateEl(0, value));
    public static IContainer Width(this IContainer c, float value) => Wrap(c, new SizeEl(value, null));
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new SizeEl(null, value));

    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingEl(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingEl(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => Wrap(c, new PaddingEl(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new PaddingEl(value, 0, 0, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingEl(0, value, 0, value));

    public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundEl(color));
    public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new BorderEl(value));

    /// <summary>Colours the border just set on this container (or adds a colourless-width border).</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (((Container)c).Owner is not BorderEl border) return Wrap(c, new BorderEl(0) { Color = color });
        border.Color = color;
        return c;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint columns)
    {
        ((CellContainer)c).Span = (int)Math.Max(1, columns);
        return c;
    }

    public static ImageDescriptor Image(this IContainer c, byte[] imageData) => new(Put(c, new ImageEl(imageData)));
    public static void Svg(this IContainer c, string svg) => Put(c, new SvgEl(svg));
    public static LineDescriptor LineHorizontal(this IContainer c, float size = 1) => new(Put(c, new LineEl(size)));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor(Put(c, new ColumnEl())));

    public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(new RowDescriptor(Put(c, new RowEl())));
    public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(new TableDescriptor(Put(c, new TableEl())));

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var span = new Span(text ?? "");
        Put(c, new TextEl()).Spans.Add(span);
        return new TextBlockDescriptor(span);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content) => content(new TextDescriptor(Put(c, new TextEl())));
}

public sealed class LayersDescriptor
{
    readonly LayersEl _layers;
    internal LayersDescriptor(LayersEl layers) => _layers = layers;

    /// <summary>
    /// Calling this twice makes the later container the one that is measured, while both stay in
    /// the drawn layers, whereas QuestPDF rejects more than one primary layer.
    /// </summary>
    public IContainer PrimaryLayer() => _layers.Primary = Layer(new Container());
    public IContainer Layer() => Layer(new Container());
    Container Layer(Container c) { _layers.All.Add(c); return c; }
}

public sealed class ColumnDescriptor
{
    readonly ColumnEl _column;
    internal ColumnDescriptor(ColumnEl column) => _column = column;

    public IContainer Item()
    {
        var c = new Container();
        _column.Items.Add(c);
        return c;
    }
}

public sealed class RowDescriptor
{
    readonly RowEl _row;
    internal RowDescriptor(RowEl row) => _row = row;

    public IContainer ConstantItem(float size) => Add(size, 0);
    public IContainer RelativeItem(float size = 1) => Add(null, size);
    Container Add(float? constant, float relative) { var c = new Container(); _row.Items.Add((c, constant, relative)); return c; }
}

public sealed class TableDescriptor
{
    readonly TableEl _table;
    internal TableDescriptor(TableEl table) => _table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(_table));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.Header));
    public ITableCellContainer Cell() => new TableCellDescriptor(_table.Body).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly TableEl _table;
    internal TableColumnsDefinitionDescriptor(TableEl table) => _table = table;

    public void RelativeColumn(float size = 1) => _table.Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    readonly List<CellContainer> _cells;
    internal TableCellDescriptor(List<CellContainer> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var c = new CellContainer();
        _cells.Add(c);
        return c;
    }
}

public sealed class ImageDescriptor
{
    readonly ImageEl _image;
    internal ImageDescriptor(ImageEl image) => _image = image;

    public ImageDescriptor FitWidth() { _image.FitArea = false; return this; }
    public ImageDescriptor FitArea() { _image.FitArea = true; return this; }
}

public sealed class LineDescriptor
{
    readonly LineEl _line;
    internal LineDescriptor(LineEl line) => _line = line;

    public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
}

public sealed class TextDescriptor
{
    readonly TextEl _text;
    internal TextDescriptor(TextEl text) => _text = text;

    public TextSpanDescriptor Span(string? text)
    {
        var span = new Span(text ?? "");
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public class TextSpanDescriptor
{
    internal readonly Span Span;
    internal TextSpanDescriptor(Span span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(Span span) : base(span) { }
}

/// <summary>Style setters on a span or text block; each returns the same descriptor, so they chain in any order.</summary>
public static class TextSpanDescriptorExtensions
{
    static T Set<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor { d.Span.Style = f(d.Span.Style); return d; }

    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Set(d, s => s.FontSize(value));
    public static T FontColor<T>(this T d, string color) where T : TextSpanDescriptor => Set(d, s => s.FontColor(color));
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s with { IsBold = true });
    public static T LetterSpacing<T>(this T d, float value) where T : TextSpanDescriptor => Set(d, s => s with { Spacing = value });
    public static T LineHeight<T>(this T d, float factor) where T : TextSpanDescriptor => Set(d, s => s with { Height = factor });
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
}
