/*
 * Builds the rows of the lifetime report from the chart and the engine: the life axis of the
 * benming gua, the life area of each of the eight directions, one summary per age period with its
 * yearly rows (from the lifetime curve), the three-cycle nine periods that the life overlaps, and,
 * when a house is registered, the house board and its nine palaces with the next ten years. The
 * text-library deep readings are added where the libraries hold a text.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Text.Library;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>一生鑑定書の行（グループは FengshuiLifetimeReport の名前）。</summary>
public static class FengshuiLifetimeReportLines
{
    /// <summary>
    /// Lines come out in a fixed order: axis, direction life, text-library readings, age blocks
    /// with their years, three-cycle periods, then the house. Library lookups that find nothing add
    /// no line.
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> Build(FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        var lines = new List<ReadingLineDto>();
        var gua = chart.Gua;
        // Best is the direction with the lowest star Rank; ties keep the first in Directions
        // order.
        var best = chart.BaZhai.Directions.OrderBy(d => d.Star.Rank()).First();
        lines.Add(new(FengshuiLifetimeReport.GroupAxis, "本命卦", $"{gua.KuaNumber} {gua.Trigram.Kanji()}", $"{gua.Group.Label()}・五行{gua.Element.Kanji()}"));
        lines.Add(new(FengshuiLifetimeReport.GroupAxis, "最良方位", best.Direction.Kanji(), best.Star.Kanji() + "：" + best.Star.DomainText()));
        // Auspicious directions read as what to use, the others as what to prepare for.
        foreach (var d in chart.BaZhai.Directions)
            lines.Add(new(FengshuiLifetimeReport.GroupDirectionLife, d.Direction.Kanji(), $"{d.Star.Kanji()}（{d.Star.RankLabel()}）",
                (d.IsAuspicious ? "活かす：" : "備える：") + d.Star.DomainText()));

        // 解説文庫の深読み（文庫に文がない組は出さない）。
        foreach (var key in PremiumReadingKeys.DomainKeys)
            if (GuaDomainLibrary.Find(gua.Trigram, key) is { } e)
                lines.Add(new(FengshuiLifetimeReport.GroupDeepDomain, PremiumReadingKeys.DomainLabel(key), e.Title, e.Body));
        foreach (var d in chart.BaZhai.Directions)
            if (GuaDirectionLibrary.Find(gua.Trigram, d.Direction) is { } e)
                lines.Add(new(FengshuiLifetimeReport.GroupDeepDirection, d.Direction.Kanji(), d.Star.Kanji(), e.Body));
        // Room readings are looked up for both the best and the worst direction's star.
        foreach (var d in new[] { chart.BaZhai.Best, chart.BaZhai.Worst })
            foreach (var key in PremiumReadingKeys.RoomKeys)
                if (StarRoomLibrary.Find(d.Star, key) is { } e)
                    lines.Add(new(FengshuiLifetimeReport.GroupDeepRoom, $"{PremiumReadingKeys.RoomLabel(key)}×{d.Star.Kanji()}", d.Direction.Kanji(), e.Body));
        for (var star = 1; star <= 9; star++)
            if (AnnualStarGuaLibrary.Find(gua.Trigram, star) is { } e)
                lines.Add(new(FengshuiLifetimeReport.GroupDeepAnnual, $"{star}・{NineStarBoards.ShortName(star)}", $"{gua.KuaNumber} {gua.Trigram.Kanji()}", e.Body));
        // Numbers every home-care entry from 1 and drops the category text from its title.
        var theme = 0;
        foreach (var e in HomeCareThemeLibrary.Entries)
            lines.Add(new(FengshuiLifetimeReport.GroupDeepHome, $"{++theme}", e.Title.Replace(e.Category, ""), e.Body));

        var points = FengshuiLifetimeCurve.Compute(chart, engine);
        foreach (var block in FengshuiLifetimeCurve.BlockAverages(points))
        {
            // Math.Round rounds halves to even, so an average of 2.5 picks the label for 2.
            lines.Add(new(FengshuiLifetimeReport.GroupBlockSummary, $"{block.StartAge}〜{block.EndAge}歳", $"平均一致度{block.AverageLevel:0.0}",
                $"この年齢期の流年は、本命卦の吉方との一致度が平均{block.AverageLevel:0.0}（5段階）です。" +
                FengshuiLifetimeCurve.LevelLabel((int)Math.Round(block.AverageLevel))));
            // Block age ranges are inclusive at both ends.
            foreach (var p in points.Where(p => p.Age >= block.StartAge && p.Age <= block.EndAge))
                lines.Add(new(FengshuiLifetimeReport.BlockRowsGroup(block.BlockNumber), $"{p.Year}年（{p.Age}歳）",
                    $"{p.CenterStar}・{NineStarBoards.ShortName(p.CenterStar)}", p.Detail));
        }

        // 三元九運は20年ごと（1864年が一運の始まり）。生涯（0〜100歳）と重なる運を並べる。
        var birthYear = chart.Input.BirthDate.Year;
        // Starts at the period containing the birth year (or 1864 for earlier births) and stops
        // once a start passes age 100. E.g. born 1975: (111/20)·20 = 100, so starts run 1964, 1984
        // … 2064.
        for (var start = 1864 + (Math.Max(birthYear - 1864, 0) / 20) * 20; start <= birthYear + 100; start += 20)
        {
            // Wraps after nine: 1964 gives 6, 2044 gives 1.
            var period = (start - 1864) / 20 % 9 + 1;
            // Null when the board has no five-yellow direction, and the five-yellow note is then
            // left out.
            var fiveYellow = NineStarBoards.For(period).FiveYellowDirection is { } fy ? chart.BaZhai.Of(fy) : null;
            // Ages clamp to 0–100, so for a 1975 birth the 1964 period reads 0〜8歳.
            lines.Add(new(FengshuiLifetimeReport.GroupSanyuan, $"{period}運（{start}〜{start + 19}年）", $"{period}・{NineStarBoards.ShortName(period)}",
                $"{Math.Max(start - birthYear, 0)}〜{Math.Min(start + 19 - birthYear, 100)}歳に重なる" +
                (fiveYellow is null ? "" : $"／この運の五黄は{fiveYellow.Direction.Kanji()}（本命卦では{fiveYellow.Star.Kanji()}）")));
            if (SanyuanPeriodLibrary.Find(period) is { } e)
                lines.Add(new(FengshuiLifetimeReport.GroupDeepPeriod, $"{period}運", $"{period}・{NineStarBoards.ShortName(period)}", e.Body));
        }

        // Only charts built with a house plate get the house section.
        if (chart.Xuankong is { } xk)
        {
            lines.Add(new(FengshuiLifetimeReport.GroupXuankongHouse, "現住居", $"{xk.FacingLabel}（入居の運は{xk.Period}運）", "九宮の運星・山星・向星と流年の巡りを合わせて読みます。"));
            string Stars(FlyingStarPalace p) => $"運{p.BaseStar}・山{p.MountainStar}・向{p.FacingStar}";
            // Every palace, centre included, gets a star row; a pair reading is added only where
            // the library has one.
            foreach (var p in xk.Palaces)
            {
                lines.Add(new(FengshuiLifetimeReport.GroupXuankongPalace, p.PositionLabel, Stars(p), ""));
                if (XuankongPairLibrary.Find(p.MountainStar, p.FacingStar) is { } e)
                    lines.Add(new(FengshuiLifetimeReport.GroupDeepXuankong, p.PositionLabel, $"山{p.MountainStar}・向{p.FacingStar}", e.Body));
            }
            // Covers ten years from the current calendar year, not the chart's year, each showing
            // the house stars at that year's grand duke and year breaker.
            foreach (var row in engine.BuildAnnualRange(chart, DateTime.Now.Year, 10))
                lines.Add(new(FengshuiLifetimeReport.GroupXuankongYears, $"{row.Year}年", $"{row.CenterStar}・{NineStarBoards.ShortName(row.CenterStar)}",
                    $"太歳＝{row.GrandDukeDirection.Kanji()}（{Stars(xk.At(row.GrandDukeDirection))}）／歳破＝{row.YearBreakerDirection.Kanji()}（{Stars(xk.At(row.YearBreakerDirection))}）"));
        }
        return lines;
    }
}
