/*
 * Scores each year from birth to age 100 by checking three directions of that year against the
 * chart's BaZhai table. Compute asks the engine for one annual row per year and turns the hits
 * into a score and a level. BlockAverages then groups those points into eleven age blocks, whose
 * bounds come from FengshuiLifetimeReport.BlockAges. Plot maps a point to screen coordinates, for
 * example level 5 to Y 0 and level 1 to the full plot height. LevelLabel and Caption supply the
 * text shown beside the curve.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>0〜100歳・独自指標「各数え年の流年中宮星の定位×吉凶」曲線の 1 点分。0歳は出生年。</summary>
public sealed record LifetimeCurvePoint(int Age, int Year, int CenterStar, Direction8? CenterDirection, bool? CenterAuspicious,
                                         bool GrandDukeAuspicious, bool BreakerAuspicious, int Score, int Level)
{
    /// <summary>
    /// CenterDirection is null only when Compute found no trigram for the star, and then
    /// CenterAuspicious is null too.
    /// </summary>
    public string Detail => $"{Year}年（{Age}歳）中宮{CenterStar}・{NineStarBoards.ShortName(CenterStar)}　" +
        (CenterDirection is { } d ? $"中宮星の定位{d.Kanji()}＝{(CenterAuspicious == true ? "吉方" : "凶方")}" : "中宮星は五黄（定位方位なし）") +
        $"／太歳＝{(GrandDukeAuspicious ? "吉方" : "凶方")}／歳破＝{(BreakerAuspicious ? "吉方" : "凶方")}　一致度{Level}";
}

/// <summary>9年区切りの平均（5人生の起伏マップ用）。<paramref name="BlockNumber"/> は 1..11（0-8/9-17/.../90-100）。</summary>
public sealed record LifetimeCurveBlock(int BlockNumber, int StartAge, int EndAge, double AverageLevel);

/// <summary>
/// 0〜100歳・独自指標（その年の流年中宮の九星の定位方位・太歳・歳破が本命卦の吉方に当たる度合いを数えた独自指標）の数値化。
/// 純ロジック（Serilog/PDF/コードビハインドに依存せず、viewer・PDF 双方が共用できる算出本体）。
/// </summary>
public static class FengshuiLifetimeCurve
{
    public const int MinLevel = 1;
    public const int MaxLevel = 5;
    public const int FirstAge = 0;
    public const int LastAge = 100;

    /// <summary>0〜100歳の毎年1本について算出（年齢 0→100 の順。Level は 1〜5）。</summary>
    public static IReadOnlyList<LifetimeCurvePoint> Compute(FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        var year = chart.Input.BirthDate.Year;
        var bz = chart.BaZhai;
        var list = new List<LifetimeCurvePoint>(LastAge + 1);
        for (var age = FirstAge; age <= LastAge; age++)
        {
            var y = year + age;
            // Asks for a one-year range starting at y and takes its single row, so the engine is
            // called 101 times.
            var row = engine.BuildAnnualRange(chart, y, 1)[0];
            Direction8? cd = null; bool? ca = null;
            // If the star has no trigram, cd and ca stay null and the center adds nothing to the
            // score.
            if (NineStarBoards.TrigramOfStar(row.CenterStar) is { } ct)
            {
                cd = ct.HomeDirection();
                ca = bz.Of(cd.Value).IsAuspicious;
            }
            var gd = bz.Of(row.GrandDukeDirection).IsAuspicious;
            var yb = bz.Of(row.YearBreakerDirection).IsAuspicious;
            // The center counts double, so the score runs from 0 to 4; for example auspicious
            // center, unfavourable grand duke and auspicious breaker give 2+0+1=3, which is level
            // 4.
            var score = (ca == true ? 2 : 0) + (gd ? 1 : 0) + (yb ? 1 : 0);
            list.Add(new(age, y, row.CenterStar, cd, ca, gd, yb, score, score + 1));
        }
        return list;
    }

    /// <summary>9年区切り（0-8/9-17/.../90-100）の平均を算出。</summary>
    public static IReadOnlyList<LifetimeCurveBlock> BlockAverages(IReadOnlyList<LifetimeCurvePoint> points)
    {
        var result = new List<LifetimeCurveBlock>(FengshuiLifetimeReport.BlockCount);
        for (var b = 0; b < FengshuiLifetimeReport.BlockCount; b++)
        {
            var (s, e) = FengshuiLifetimeReport.BlockAges(b);
            // A block with no matching points averages to 0, which is below MinLevel.
            var sliced = points.Where(p => p.Age >= s && p.Age <= e).ToList();
            result.Add(new(b + 1, s, e, sliced.Count == 0 ? 0d : sliced.Average(p => p.Level)));
        }
        return result;
    }

    /// <summary>(age 0..100, level 1..5) を plotWidth×plotHeight に出すときの画面座標（1 が下端）。</summary>
    public static (double X, double Y) Plot(int age, double level, double plotWidth, double plotHeight) =>
        (plotWidth * age / LastAge, plotHeight * (MaxLevel - level) / (MaxLevel - MinLevel));

    /// <summary>
    /// Any level outside 1 to 5 gives an empty label.
    /// </summary>
    public static string LevelLabel(int level) => level switch
    {
        1 => "要注意",
        2 => "やや低め",
        3 => "標準",
        4 => "やや高め",
        5 => "高め",
        _ => "",
    };

    /// <summary>帳票・グラフの常設キャプション（観察・作戦の指標であり、吉凶の宣告ではないことを明記）。</summary>
    public const string Caption = "独自指標：その年の流年中宮の九星の定位方位・太歳・歳破の3つが、本命卦の吉方（生気・天医・延年・伏位）に当たる度合いを、独自に5段階へ数えたものです。吉凶の宣告ではなく、方位を整える時期を見渡すための目安としてお使いください。";
}
