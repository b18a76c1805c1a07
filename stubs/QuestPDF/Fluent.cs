// Stands in for QuestPDF (not served here): the fluent API (document, page, containers, column/row/table, text) over the element tree in Layout.cs.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
}

/// <summary>A document is composed anew on every Generate call, so it can be generated more than once.</summary>
public sealed class Document : IDocumentContainer
{
    readonly Action<IDocumentContainer> compose;
    readonly List<PageDescriptor> pages = new();
    DocumentMetadata? metadata;

    Document(Action<IDocumentContainer> compose) => this.compose = compose;
    public static Document Create(Action<IDocumentContainer> handler) => new(handler);
    public Document WithMetadata(DocumentMetadata value) { metadata = value; return this; }

    void IDocumentContainer.Page(Action<PageDescriptor> handler) { var p = new PageDescriptor(); handler(p); pages.Add(p); }

    byte[] Render()
    {
        pages.Clear();
        compose(this);
        return Renderer.Render(pages, metadata);
    }

    public byte[] GeneratePdf() => Render();
    public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, Render());
    public void GeneratePdf(Stream stream) => stream.Write(Render());
    public IEnumerable<byte[]> GenerateImages() => GenerateImages(new ImageGenerationSettings());
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings) => Renderer.Rasterize(Render(), settings.RasterDpi);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MT, MR, MB, ML;
    internal string Color = Colors.White;
    internal readonly Scope Root = new();
    internal readonly Slot Head, Body, Foot, Back, Front;

    public PageDescriptor()
    {
        Head = new Slot { S = Root }; Body = new Slot { S = Root }; Foot = new Slot { S = Root };
        Back = new Slot { S = Root }; Front = new Slot { S = Root };
    }

    static float Pt(float v, Unit u) => u switch { Unit.Millimetre => v * 72 / 25.4f, Unit.Centimetre => v * 720 / 25.4f, Unit.Inch => v * 72, _ => v };
    public void Size(PageSize size) => PageSize = size;
    public void Size(float width, float height, Unit unit = Unit.Point) => PageSize = new PageSize(Pt(width, unit), Pt(height, unit));
    public void Margin(float value, Unit unit = Unit.Point) => MT = MR = MB = ML = Pt(value, unit);
    public void MarginHorizontal(float value, Unit unit = Unit.Point) => ML = MR = Pt(value, unit);
    public void MarginVertical(float value, Unit unit = Unit.Point) => MT = MB = Pt(value, unit);
    public void MarginTop(float value, Unit unit = Unit.Point) => MT = Pt(value, unit);
    public void MarginBottom(float value, Unit unit = Unit.Point) => MB = Pt(value, unit);
    public void MarginLeft(float value, Unit unit = Unit.Point) => ML = Pt(value, unit);
    public void MarginRight(float value, Unit unit = Unit.Point) => MR = Pt(value, unit);
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(TextStyle style) => Root.F = _ => TextStyle.Default.Over(style);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Root.F = handler;
    public IContainer Header() => Head;
    public IContainer Content() => Body;
    public IContainer Footer() => Foot;
    public IContainer Background() => Back;
    public IContainer Foreground() => Front;
}

public sealed class ColumnDescriptor
{
    internal readonly ColEl El = new(); internal Scope S = null!;
    public void Spacing(float value) => El.Sp = value;
    public IContainer Item() { var s = new Slot { S = S }; El.Items.Add(s); return s; }
}

public sealed class RowDescriptor
{
    internal readonly RowEl El = new(); internal Scope S = null!;
    IContainer Add(char kind, float v) { var s = new Slot { S = S }; El.Items.Add((kind, v, s)); return s; }
    public void Spacing(float value) => El.Sp = value;
    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer ConstantItem(float size) => Add('c', size);
    public IContainer AutoItem() => Add('a', 0);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(bool Rel, float V)> Cols = new();
    public void RelativeColumn(float size = 1) => Cols.Add((true, size));
    public void ConstantColumn(float size) => Cols.Add((false, size));
}

public sealed class TableCellDescriptor
{
    internal readonly List<CellSlot> Cells; internal Scope S;
    internal TableCellDescriptor(List<CellSlot> cells, Scope s) { Cells = cells; S = s; }
    public ITableCellContainer Cell() { var c = new CellSlot { S = S }; Cells.Add(c); return c; }
}

public sealed class TableDescriptor
{
    internal readonly TableEl El = new(); internal Scope S = null!;
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) { var d = new TableColumnsDefinitionDescriptor(); handler(d); El.Cols = d.Cols; }
    /// <summary>Header rows are repeated at the top of every page the table runs onto.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(El.Head, S));
    public ITableCellContainer Cell() => new TableCellDescriptor(El.Cells, S).Cell();
}

public sealed class LineDescriptor
{
    internal LineEl El = null!;
    public LineDescriptor LineColor(string color) { El.Color = color; return this; }
    public LineDescriptor LineThickness(float value) { El.T = value; return this; }
}

/// <summary>One span of text; its style changes go through the generic extensions in TextExtensions.</summary>
public class TextSpanDescriptor
{
    internal readonly Span Sp;
    internal TextSpanDescriptor(Span span) => Sp = span;
}

/// <summary>Returned by IContainer.Text(string): a span plus paragraph alignment.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal readonly TextEl El;
    internal TextBlockDescriptor(TextEl el) : base(el.Spans[0]) => El = el;
    public TextBlockDescriptor AlignLeft() { El.Align = 0; return this; }
    public TextBlockDescriptor AlignCenter() { El.Align = 0.5f; return this; }
    public TextBlockDescriptor AlignRight() { El.Align = 1; return this; }
}

public sealed class TextDescriptor
{
    internal readonly TextEl El;
    internal TextDescriptor(TextEl el) => El = el;
    TextSpanDescriptor Add(string text, int kind = 0) { var s = new Span { Text = text, Kind = kind }; El.Spans.Add(s); return new TextSpanDescriptor(s); }
    public TextSpanDescriptor Span(string? text) => Add(text ?? "");
    public TextSpanDescriptor Line(string? text) => Add((text ?? "") + "\n");
    public TextSpanDescriptor EmptyLine() => Add("\n");
    public TextSpanDescriptor CurrentPageNumber() => Add("", 1);
    public TextSpanDescriptor TotalPages() => Add("", 2);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => El.Style = handler;
    public void AlignLeft() => El.Align = 0;
    public void AlignCenter() => El.Align = 0.5f;
    public void AlignRight() => El.Align = 1;
}

public static class TextExtensions
{
    static T Mod<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor { var old = d.Sp.F; d.Sp.F = s => f(old(s)); return d; }
    public static T Style<T>(this T d, TextStyle style) where T : TextSpanDescriptor => Mod(d, s => s.Over(style));
    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Mod(d, s => s.FontSize(value));
    public static T FontColor<T>(this T d, string color) where T : TextSpanDescriptor => Mod(d, s => s.FontColor(color));
    public static T FontFamily<T>(this T d, string family) where T : TextSpanDescriptor => Mod(d, s => s.FontFamily(family));
    public static T LineHeight<T>(this T d, float? factor) where T : TextSpanDescriptor => Mod(d, s => s.LineHeight(factor));
    public static T Italic<T>(this T d, bool value = true) where T : TextSpanDescriptor => Mod(d, s => s.Italic(value));
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Mod(d, s => s.Bold());
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Mod(d, s => s.SemiBold());
    public static T NormalWeight<T>(this T d) where T : TextSpanDescriptor => Mod(d, s => s.NormalWeight());
}

public static class ElementExtensions
{
    static Slot S(IContainer c) => (Slot)c;
    static IContainer Wrap(IContainer c, Deco d) => S(c).Put(d).In;

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static IContainer Padding(this IContainer c, float v) => Wrap(c, new PadEl { L = v, T = v, Ri = v, B = v });
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new PadEl { L = v, Ri = v });
    public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new PadEl { T = v, B = v });
    public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new PadEl { T = v });
    public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new PadEl { B = v });
    public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, new PadEl { L = v });
    public static IContainer PaddingRight(this IContainer c, float v) => Wrap(c, new PadEl { Ri = v });

    public static IContainer Border(this IContainer c, float v) => Wrap(c, new BorderEl { L = v, T = v, Ri = v, B = v });
    public static IContainer BorderTop(this IContainer c, float v) => Wrap(c, new BorderEl { T = v });
    public static IContainer BorderBottom(this IContainer c, float v) => Wrap(c, new BorderEl { B = v });
    public static IContainer BorderLeft(this IContainer c, float v) => Wrap(c, new BorderEl { L = v });
    public static IContainer BorderRight(this IContainer c, float v) => Wrap(c, new BorderEl { Ri = v });
    /// <summary>Colours the border element this container belongs to.</summary>
    public static IContainer BorderColor(this IContainer c, string color) { if (S(c).Owner is BorderEl b) b.Color = color; return c; }
    public static IContainer Background(this IContainer c, string color) => Wrap(c, new BgEl { Color = color });

    public static IContainer AlignLeft(this IContainer c) => Wrap(c, new AlignEl { Hz = 0 });
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignEl { Hz = 0.5f });
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignEl { Hz = 1 });
    public static IContainer AlignTop(this IContainer c) => Wrap(c, new AlignEl { V = 0 });
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignEl { V = 0.5f });
    public static IContainer AlignBottom(this IContainer c) => Wrap(c, new AlignEl { V = 1 });

    public static IContainer Width(this IContainer c, float v) => Wrap(c, new SizeEl { W = v });
    public static IContainer MaxWidth(this IContainer c, float v) => Wrap(c, new SizeEl { MaxW = v });
    public static IContainer Height(this IContainer c, float v) => Wrap(c, new SizeEl { Hh = v });
    public static IContainer MinHeight(this IContainer c, float v) => Wrap(c, new SizeEl { MinH = v });
    public static IContainer MaxHeight(this IContainer c, float v) => Wrap(c, new SizeEl { MaxH = v });
    public static IContainer ExtendHorizontal(this IContainer c) => Wrap(c, new ExtendEl());

    public static IContainer ShowEntire(this IContainer c) => Wrap(c, new EntireEl());
    public static IContainer EnsureSpace(this IContainer c, float minHeight = 150) => Wrap(c, new EntireEl { Min = minHeight });
    /// <summary>
    /// ShowOnce has no effect in this stub and returns the same container, so the content is laid
    /// out every time its parent is, unlike QuestPDF, where the content is drawn only once even
    /// when the surrounding element repeats on later pages.
    /// </summary>
    public static IContainer ShowOnce(this IContainer c) => c;
    public static void PageBreak(this IContainer c) => S(c).Put(new BreakEl());

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler)
    {
        var s = S(c);
        return s.Put(new StyleEl { Sc = new Scope { P = s.S, F = handler } }).In;
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor { S = S(c).S }; handler(d); S(c).Put(d.El);
    }
    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor { S = S(c).S }; handler(d); S(c).Put(d.El);
    }
    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor { S = S(c).S }; handler(d); S(c).Put(d.El);
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new() { El = S(c).Put(new LineEl { T = thickness }) };
    public static LineDescriptor LineVertical(this IContainer c, float thickness) => new() { El = S(c).Put(new LineEl { T = thickness, Vert = true }) };

    public static void Image(this IContainer c, byte[] data) => S(c).Put(new ImageEl { Data = data });
    public static void Image(this IContainer c, string filePath) => c.Image(File.ReadAllBytes(filePath));
    public static void Svg(this IContainer c, string svg) => S(c).Put(new SvgEl(svg));

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var el = S(c).Put(new TextEl { Sc = S(c).S });
        el.Spans.Add(new Span { Text = text ?? "" });
        return new TextBlockDescriptor(el);
    }
    public static void Text(this IContainer c, string? text, Action<TextSpanDescriptor> style) => style(c.Text(text));
    public static void Text(this IContainer c, Action<TextDescriptor> content) => content(new TextDescriptor(S(c).Put(new TextEl { Sc = S(c).S })));
}
