// Stands in for QuestPDF (not served here): the infrastructure types the callers name (containers, text style, image settings).
using QuestPDF.Elements;

namespace QuestPDF.Infrastructure;

/// <summary>A slot that receives exactly one child element through the fluent extension methods.</summary>
public interface IContainer { }
public interface ITableCellContainer : IContainer { }

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

public enum Unit { Point, Millimetre, Centimetre, Inch }
public enum LicenseType { Community, Professional, Enterprise }
public enum ImageFormat { Jpeg, Png, Webp }
public enum ImageCompressionQuality { Best, VeryHigh, High, Medium, Low, VeryLow }

/// <summary>Rasterisation settings; only RasterDpi changes the output (pages are rendered as PNG).</summary>
public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
    public int RasterDpi { get; set; } = 288;
}

/// <summary>Immutable text style; every method returns a changed copy.</summary>
public sealed class TextStyle
{
    internal float? Size, LineH;
    internal string? Color, Family;
    internal int? Weight;
    internal bool? IsItalic;

    public static TextStyle Default { get; } = new();

    TextStyle With(Action<TextStyle> change) { var s = (TextStyle)MemberwiseClone(); change(s); return s; }
    internal TextStyle Over(TextStyle o) => With(s =>
    {
        s.Size = o.Size ?? Size; s.LineH = o.LineH ?? LineH; s.Color = o.Color ?? Color;
        s.Family = o.Family ?? Family; s.Weight = o.Weight ?? Weight; s.IsItalic = o.IsItalic ?? IsItalic;
    });

    public TextStyle FontSize(float value) => With(s => s.Size = value);
    public TextStyle FontColor(string color) => With(s => s.Color = color);
    public TextStyle FontFamily(string family) => With(s => s.Family = family);
    public TextStyle LineHeight(float? factor) => With(s => s.LineH = factor);
    public TextStyle Italic(bool value = true) => With(s => s.IsItalic = value);
    public TextStyle Bold() => With(s => s.Weight = 700);
    public TextStyle SemiBold() => With(s => s.Weight = 600);
    public TextStyle NormalWeight() => With(s => s.Weight = 400);
}
