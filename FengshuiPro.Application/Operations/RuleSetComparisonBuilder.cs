/*
 * Lays out, for one birth date, how each catalog school reads the trigram number and the four
 * lucky Ba Zhai directions. Build calls computeChart once per catalog entry with its ruleset id
 * and keeps the charts that compute. The first surviving entry becomes the baseline. Every row
 * gets AxisDescription's text of its profile, and every row except the baseline also gets
 * DifferenceMemo's comparison against it. Catalog order therefore decides which school is the
 * baseline.
 */
using FortuneKit.Application.Operations;

using FengshuiPro.Core.Domain;
using FengshuiPro.Rulesets;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 解釈差分の並列比較（RULESET DIFFERENCE）。カタログ全件を同じ生年月日で作盤し、本命卦の
/// 差・八宅の吉方位4件の差を一覧化する。玄空の作盤法は
/// 下卦盤/替卦を選ぶ設定の2者を baseline に並べても作盤は下卦盤に一本化されるため比較しない。
/// 全流派で作盤に失敗したときは空を返す。
/// </summary>
public static class RuleSetComparisonBuilder
{
    /// <summary>比較条件ブロックへ出す1行分の説明（PDF 表示で使う）。</summary>
    public static string AxisDescription(CalculationProfile p)
    {
        // Each axis is a two-way choice, so any value other than the one tested here falls to the
        // second label.
        string year = p.YearBoundary == YearBoundaryMode.Lichun ? "本命卦の年境界＝立春（約2月4日）" : "本命卦の年境界＝旧正月（春節）";
        string gender = p.GenderRule == GenderRule.ByGender ? "男女別の公式" : "男公式を両性に適用";
        string xk = p.XuankongPlate == XuankongPlateMode.XiaGua ? "玄空飛星＝下卦盤" : "玄空飛星＝替卦を選ぶ設定（本ソフトは下卦盤で作盤）";
        string per = p.PeriodBoundary == PeriodBoundaryMode.Lichun ? "運の境界＝立春" : "運の境界＝1月1日";
        return $"{year}／{gender}／{xk}／{per}";
    }

    /// <summary>
    /// 1 行分の備考テキスト =（計算条件の差分の言葉）+（本命卦の差分の言葉）。
    /// baseline と計算条件・本命卦が等しければ「基準と同じ計算条件・同じ結果」。
    /// </summary>
    public static string DifferenceMemo(CalculationProfile baseline, CalculationProfile p, FengshuiChart baselineChart, FengshuiChart chart)
    {
        var parts = new List<string>();
        if (p.YearBoundary != baseline.YearBoundary) parts.Add("年境界が異なる");
        if (p.GenderRule != baseline.GenderRule) parts.Add("男女規則が異なる");
        if (p.XuankongPlate != baseline.XuankongPlate) parts.Add("玄空の作盤法が異なる");
        if (p.PeriodBoundary != baseline.PeriodBoundary) parts.Add("運の境界が異なる");

        // Only the kua number is compared here; the Ba Zhai directions are not checked.
        bool chartDiff = chart.Gua.KuaNumber != baselineChart.Gua.KuaNumber;
        if (chartDiff) parts.Add($"本命卦が{baselineChart.Gua.KuaNumber}→{chart.Gua.KuaNumber}に変わる");

        if (parts.Count == 0) return "基準と同じ計算条件・同じ結果";
        // Example: a different year boundary with kua 2→8 gives 年境界が異なる・本命卦が2→8に変わる, while the
        // same difference with an unchanged kua gives 年境界が異なる（本命卦は同じ）.
        return string.Join("・", parts) + (chartDiff ? "" : "（本命卦は同じ）");
    }

    /// <summary>
    /// 本命卦・八宅吉方4件を流派別に並べた行（PDF の A4 横ページ用）。
    /// 同じ生年月日を、カタログ全件の解釈で作盤する。作盤できた先頭の流派を baseline（「基準」）として、各行の備考を付ける。作盤に失敗した流派は例外を上げず一覧から外すよう、各流派作盤は try/catch する。
    /// </summary>
    public static IReadOnlyList<RuleSetComparisonPdfEntry> Build(
        IRuleSetCatalog catalog,
        Func<string, FengshuiChart> computeChart)
    {
        var rows = new List<(RuleSetDescriptor D, FengshuiChart C)>();
        foreach (var d in catalog.GetAll())
        {
            try
            {
                rows.Add((d, computeChart(d.RuleSetId)));
            }
            catch
            {
                // 入力不正（範囲外の年など）は一覧に出さない。残りの流派だけで PDF を作る。
            }
        }
        // An empty catalog also returns here.
        if (rows.Count == 0) return Array.Empty<RuleSetComparisonPdfEntry>();

        // The baseline is matched by reference in the Select, so only this same instance is
        // labelled 基準, and an equal but separate descriptor gets a memo instead.
        var baseD = rows[0].D;
        var baseC = rows[0].C;
        return rows
            .Select(r => new RuleSetComparisonPdfEntry(
                r.D.RuleSetId,
                r.D.DisplayName,
                r.D.Category,
                AxisDescription(r.D.Profile),
                $"{r.C.Gua.KuaNumber}・{r.C.Gua.Trigram.Kanji()}（{r.C.Gua.HomeDirection.Kanji()}）",
                r.C.Gua.Group.Label(),
                r.C.Gua.EffectiveYear,
                r.C.BaZhai.Best.Direction.Kanji(),
                r.C.BaZhai.Worst.Direction.Kanji(),
                string.Join("　", r.C.BaZhai.FourAuspicious.Select(x => $"{x.Star.Kanji()}＝{x.Direction.Kanji()}")),
                ReferenceEquals(r.D, baseD) ? "基準" : DifferenceMemo(baseD.Profile, r.D.Profile, baseC, r.C)))
            .ToList();
    }
}
