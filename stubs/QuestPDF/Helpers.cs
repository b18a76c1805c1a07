// Stands in for QuestPDF (not served here): page sizes and colour constants the callers use.
namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public sealed class PageSize(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
    public static PageSize A5 => new(419.6f, 595.4f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";
    public const string Transparent = "#00000000";
}
