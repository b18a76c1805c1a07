/*
 * Three premium batch export kinds with explicit values from zero.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>プレミアム一括出力の種類。</summary>
public enum PremiumBatchKind
{
    Techo = 0,
    Diff = 1,
    Monthly = 2,
}

/// <summary>--kinds の読み取り（カンマ区切り。techo／diff／monthly、手帳／差分／月運も可）。</summary>
public static class PremiumBatchKinds
{
    /// <summary>
    /// 未指定・空、または読める種類が一つも無い時は3種類すべて。知らない語は飛ばし、重複は1回にまとめる。
    /// </summary>
    public static IReadOnlyList<PremiumBatchKind> Parse(string? text)
    {
        // Only the Latin words are affected by ToLowerInvariant, so "TECHO, Diff ,diff" reads as
        // Techo then Diff once. Unknown tokens become null, which OfType then drops.
        var kinds = (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToLowerInvariant() switch
            {
                "techo" or "手帳" => PremiumBatchKind.Techo,
                "diff" or "差分" => PremiumBatchKind.Diff,
                "monthly" or "月運" => PremiumBatchKind.Monthly,
                _ => (PremiumBatchKind?)null,
            })
            .OfType<PremiumBatchKind>().Distinct().ToList();
        // Enum.GetValues yields all three sorted by value (Techo, Diff, Monthly), for example for
        // null, "" or "x,y".
        return kinds.Count > 0 ? kinds : Enum.GetValues<PremiumBatchKind>();
    }
}
