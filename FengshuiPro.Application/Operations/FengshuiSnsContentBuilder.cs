/*
 * Turns a FengshuiChart into data for three post cards: a date's usable lucky directions, a
 * personal trigram guide and the month's nine-cell star board. The date-based cards map the date
 * through FengshuiSetsuCalendar.Of to a year and month pair. They then use FengshuiCalendarBuilder
 * figures to decide which directions to hold back. GuaLabel supplies the trigram line that the
 * first two cards share.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// When built by BuildMonthlyFlow, CellLabels holds nine labels row by row: northwest, north,
/// northeast; west, center, east; southwest, south, southeast.
/// </summary>
public sealed record SnsMonthlyFlowCard(
    string MonthTitle,
    int CenterStar,
    string FiveYellowLabel,
    IReadOnlyList<string> CellLabels,
    string UsableLine);

public static class FengshuiSnsContentBuilder
{
    public static SnsTodayDirectionsCard BuildTodayDirections(
        FengshuiChart chart, IFengshuiCalculationEngine engine, DateOnly date)
    {
        var dayMark = FengshuiDayMarks.Evaluate(chart, date);
        var (fengshuiYear, monthIndex) = FengshuiSetsuCalendar.Of(date);
        var annual = FengshuiCalendarBuilder.BuildAnnual(chart, engine, fengshuiYear);
        var month = FengshuiCalendarBuilder.BuildMonth(chart, engine, fengshuiYear, monthIndex);
        // Drops any lucky direction equal to the year's GrandDuke or YearBreaker or to the month's
        // FiveYellow; if one of four matches, three lines remain, and the list can end up empty.
        var lines = chart.BaZhai.FourAuspicious
            .Where(d => d.Direction != annual.GrandDuke && d.Direction != annual.YearBreaker
                        && d.Direction != month.FiveYellow)
            .Select(d => new SnsDirectionLine(d.Direction.Kanji(), d.Star.Kanji(), d.Star.DomainText()))
            .ToList();
        // The mark "・" gets a fixed no-notes phrase in place of the day's note.
        var dayLine = dayMark.Mark == "・" ? "特記のない日" : dayMark.Note;
        return new SnsTodayDirectionsCard(
            date,
            dayMark.Branch,
            dayMark.Mark,
            dayLine,
            GuaLabel(chart),
            lines,
            $"今月の控える方位　太歳{annual.GrandDuke.Kanji()}・歳破{annual.YearBreaker.Kanji()}・五黄{month.FiveYellowLabel}"
            );
    }

    /// <summary>
    /// Takes no date: it lists every auspicious direction without filtering and joins the
    /// inauspicious ones as star＝direction pairs.
    /// </summary>
    public static SnsGuaGuideCard BuildGuaGuide(FengshuiChart chart)
    {
        var lines = chart.BaZhai.FourAuspicious
            .Select(d => new SnsDirectionLine(d.Direction.Kanji(), d.Star.Kanji(), d.Star.DomainText()))
            .ToList();
        var avoid = string.Join("　", chart.BaZhai.FourInauspicious
            .Select(d => d.Star.Kanji() + "＝" + d.Direction.Kanji()));
        return new SnsGuaGuideCard(
            GuaLabel(chart),
            chart.Gua.Group.Label(),
            chart.Gua.Element.Kanji(),
            lines,
            "凶方（備える方位）　" + avoid);
    }

    public static SnsMonthlyFlowCard BuildMonthlyFlow(
        FengshuiChart chart, IFengshuiCalculationEngine engine, DateOnly date)
    {
        var (fengshuiYear, monthIndex) = FengshuiSetsuCalendar.Of(date);
        var month = FengshuiCalendarBuilder.BuildMonth(chart, engine, fengshuiYear, monthIndex);
        // Row-major 3×3 grid in which null is the center cell, labelled 中宮.
        var order = new Direction8?[]
        {
            Direction8.Northwest, Direction8.North, Direction8.Northeast,
            Direction8.West, null, Direction8.East,
            Direction8.Southwest, Direction8.South, Direction8.Southeast,
        };
        var labels = order
            .Select(p => $"{p?.Kanji() ?? "中宮"}　{month.Board.At(p)}・{NineStarBoards.ShortName(month.Board.At(p))}")
            .ToList();
        // When no direction is usable, a fixed sentence takes the place of an empty list.
        var usableLine = month.UsableAuspicious.Count == 0
            ? "今月は吉方がすべて太歳・歳破・五黄に重なります"
            : "今月使える吉方　" + string.Join("　", month.UsableAuspicious
                .Select(d => d.Star.Kanji() + "＝" + d.Direction.Kanji()));
        return new SnsMonthlyFlowCard(
            month.Title, month.CenterStar, month.FiveYellowLabel, labels, usableLine);
    }

    public static string GuaLabel(FengshuiChart chart)
        => $"本命卦 {chart.Gua.KuaNumber}・{chart.Gua.Trigram.Kanji()}（{chart.Gua.HomeDirection.Kanji()}）";
}
