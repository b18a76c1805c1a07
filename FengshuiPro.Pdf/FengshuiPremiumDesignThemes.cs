/*
 * Supplies two extra report themes and a resolver that checks them before the shared
 * ReportDesignThemes table, so a premium id wins over a shared theme with the same id.
 */
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Pdf;

namespace FengshuiPro.Pdf;

/// <summary>
/// Premium-only PDF design themes.
/// </summary>
public static class FengshuiPremiumDesignThemes
{
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Matching ignores case, so "SHU-URUSHI" finds ShuUrushi; null or unknown ids fall through to
    /// the shared resolver.
    /// </summary>
    public static ReportDesignTheme Resolve(string? id)
        => PremiumOnly.FirstOrDefault(t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase))
           ?? ReportDesignThemes.Resolve(id);

    public static ReportDesignTheme HisuiMidori { get; } = new(
        "hisui-midori", "翡翠緑（プレミアム限定）",
        new PdfPalette("#1F4A44", "#9A8650", "#2F6E64", "#CFE0DB", "#EAF3F0", "#14201E", "#46605B"),
        "#1F4A44", "#F4F9F7", IsPremiumBuild);

    public static ReportDesignTheme ShuUrushi { get; } = new(
        "shu-urushi", "朱漆（プレミアム限定）",
        new PdfPalette("#3A2420", "#B08A4A", "#B3402B", "#E6D3CB", "#F8EEE9", "#241613", "#6A4A42"),
        "#3A2420", "#FCF6F2", IsPremiumBuild);

    /// <summary>
    /// Keep this below both theme properties, because static initializers run in textual order and
    /// moving it up would fill the list with nulls.
    /// </summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } =
        [HisuiMidori, ShuUrushi];
}
