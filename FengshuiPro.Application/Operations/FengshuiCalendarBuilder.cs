/*
 * Turns the engine's annual and monthly rows into printable boards, each built from its row's
 * center star. The board's five-yellow direction is taken out of the chart's four auspicious
 * directions, and the annual board also removes the grand duke and year breaker. BuildYear
 * combines one annual board with twelve monthly boards for the same fengshui year.
 */
#nullable enable

namespace FengshuiPro.Application.Operations;

using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

/// <summary>One fengshui year (立春→翌・立春) with its Annual + the 12 Monthlies on a single board page.</summary>
public sealed record FengshuiYearCalendar(
    int FengshuiYear,
    AnnualBoardInfo Annual,
    IReadOnlyList<MonthBoardInfo> Months);

/// <summary>Assembles the printable annual (年盤) / monthly (月盤) boards out of the engine's rows.</summary>
public static class FengshuiCalendarBuilder
{
    public static AnnualBoardInfo BuildAnnual(FengshuiChart chart, IFengshuiCalculationEngine engine, int fengshuiYear)
    {
        // Asks for a one-year range starting at fengshuiYear and uses its only row.
        var row = engine.BuildAnnualRange(chart, fengshuiYear, 1)[0];
        var board = NineStarBoards.For(row.CenterStar);
        var fiveYellow = board.FiveYellowDirection;
        // usable holds the auspicious readings that remain after the grand duke, year breaker and
        // five-yellow directions are removed.
        var usable = UsableAuspicious(chart, [row.GrandDukeDirection, row.YearBreakerDirection, fiveYellow]);
        return new AnnualBoardInfo(fengshuiYear, row.CenterStar, board, row.GrandDukeDirection, row.YearBreakerDirection,
            GrandDukeStar: chart.BaZhai.Of(row.GrandDukeDirection).Star, YearBreakerStar: chart.BaZhai.Of(row.YearBreakerDirection).Star,
            HighlightDirection: row.HighlightDirection, HighlightStar: row.HighlightStar,
            FiveYellowLabel: board.FiveYellowLabel, FiveYellow: fiveYellow, UsableAuspicious: usable);
    }

    public static MonthBoardInfo BuildMonth(FengshuiChart chart, IFengshuiCalculationEngine engine, int fengshuiYear, int monthIndex)
    {
        // monthIndex is 1-based, so month 1 reads row 0 of the engine's monthly list. That list is
        // rebuilt on every call.
        var row = engine.BuildMonthlyFortunes(chart, fengshuiYear)[monthIndex - 1];
        var board = NineStarBoards.For(row.CenterStar);
        var fiveYellow = board.FiveYellowDirection;
        // Monthly boards exclude only the month's five-yellow direction; the grand duke and year
        // breaker are handled on the annual board.
        return new MonthBoardInfo(fengshuiYear, monthIndex, FengshuiSetsuCalendar.BranchName(monthIndex),
            FengshuiSetsuCalendar.StartOf(fengshuiYear, monthIndex), FengshuiSetsuCalendar.EndOf(fengshuiYear, monthIndex),
            row.CenterStar, board, board.FiveYellowLabel, fiveYellow,
            UsableAuspicious(chart, [fiveYellow]));
    }

    public static FengshuiYearCalendar BuildYear(FengshuiChart chart, IFengshuiCalculationEngine engine, int fengshuiYear)
    {
        // Months are built first, one BuildMonth call for each index from 1 through 12, so the
        // engine's monthly list is requested twelve times.
        var months = Enumerable.Range(1, 12).Select(m => BuildMonth(chart, engine, fengshuiYear, m)).ToList();
        return new FengshuiYearCalendar(fengshuiYear, BuildAnnual(chart, engine, fengshuiYear), months);
    }

    /// <summary>年盤・月盤の吉方カードは、太歳・歳破・五黄と重なる方位を避けて表示する。
    /// 八宅吉方の中に「吉」と書いているのに別カードで「凶神」になる矛盾を避ける（level は上書きしない）。</summary>
    public static IReadOnlyList<DirectionReading> UsableAuspicious(FengshuiChart chart, IEnumerable<Direction8?> avoid)
    {
        // Null entries are dropped, so a missing direction excludes nothing, and duplicates
        // collapse. For example, three entries with one null give a set of at most two.
        var avoidSet = avoid.Where(d => d.HasValue).Select(d => d!.Value).ToHashSet();
        // Keeps the order of FourAuspicious and returns the existing reading objects, so an empty
        // avoid set yields all four.
        return chart.BaZhai.FourAuspicious.Where(d => !avoidSet.Contains(d.Direction)).ToList();
    }
}
