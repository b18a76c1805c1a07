/*
 * Collects the change points around a reading window. For every year from the window's start to
 * one year past the 24-month horizon, it builds the yearly switch. When the engine's period
 * differs from the previous year's, it also builds a period switch. It then splits all events into
 * those dated in (from, to] and those after to up to the horizon. Year-banner labels for both ends
 * and a note on the registered house complete the returned data.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 「今月と次月で何が違うか」の材料 <see cref="FengshuiDiffData"/> を組み立てます。
/// 流年の切替わりと三元九運の切替わりを拾います。
/// </summary>
public static class FengshuiDiffBuilder
{
    /// <summary>カテゴリ名。流年の切替わり。</summary>
    public const string CategoryYear = "流年の切替わり";
    /// <summary>カテゴリ名。三元九運の切替わり。</summary>
    public const string CategoryPeriod = "三元九運の切替わり";

    /// <summary>「次月以降」として拾って並べる先の月数。</summary>
    public const int UpcomingMonths = 24;

    /// <summary>
    /// <paramref name="chart"/> と <paramref name="engine"/> から変化点を作ります。
    /// 差分帯は <b>日付が from より後・to 以下</b>の変化点、「次月以降」は <b>to より後〜UpcomingMonths 月後まで</b>の変化点です。
    /// </summary>
    public static FengshuiDiffData Build(
        FengshuiChart chart, IFengshuiCalculationEngine engine, DateOnly from, DateOnly to, bool hasPriorReading)
    {
        // With to = 2025-03-31 the horizon is 2027-03-31, so the loop below runs through 2028, and
        // anything dated after the horizon is dropped by the upcoming filter.
        var horizon = to.AddMonths(UpcomingMonths);

        var events = new List<FengshuiChangeEvent>();
        // 対象期間から horizon の翌年までの年ごとの変化点を集める。
        for (int year = Math.Min(from.Year, to.Year); year <= horizon.Year + 1; year++)
        {
            // Each year adds one yearly event and at most one period event. YearEvents is lazy, so
            // its boards are built here, while AddRange enumerates it.
            events.AddRange(YearEvents(chart, engine, year));
        }
        // 差分帯に載せる切替わり。並びを決定的にする。
        var withinMonth = events.Where(e => e.Date > from && e.Date <= to)
            .OrderBy(e => e.Date).ThenBy(e => e.Category).ToList();
        // 「次月以降」。
        var upcoming = events.Where(e => e.Date > to && e.Date <= horizon)
            .OrderBy(e => e.Date).ThenBy(e => e.Category).ToList();

        // 登録した家の有無による注記。
        string? compassNote = chart.Xuankong is null
            ? "家の向きの登録がないため、玄空飛星に関する切替わりは含めていません。"
            : $"登録している家：{chart.Xuankong.FacingLabel}（入居の運は{chart.Xuankong.Period}運）。";

        // Both end labels describe the board in force at from and at to, not at the event dates,
        // so they can differ from every listed event.
        return new FengshuiDiffData(
            from,
            to,
            hasPriorReading,
            TimepointLabel(chart, engine, from),
            TimepointLabel(chart, engine, to),
            chart.Xuankong is not null,
            compassNote,
            withinMonth,
            upcoming);
    }

    /// <summary>その時点の年バナー（年・流年中宮・太歳・歳破・五黄・三元九運）を年盤から作ります。</summary>
    private static string TimepointLabel(FengshuiChart chart, IFengshuiCalculationEngine engine, DateOnly d)
    {
        // The board year comes from the setsu calendar rather than from d.Year, so the label uses
        // the same year split as the annual boards behind the events.
        var (year, _) = FengshuiSetsuCalendar.Of(d);
        var board = FengshuiCalendarBuilder.BuildAnnual(chart, engine, year);
        var period = engine.PeriodForYear(year);
        return $"{d:yyyy年M月d日}時点：{year}年（流年中宮{board.CenterStar}・{NineStarBoards.ShortName(board.CenterStar)}）、"
            + $"太歳{board.GrandDuke.Kanji()}・歳破{board.YearBreaker.Kanji()}、五黄{board.FiveYellowLabel}、三元九運は{period}運";
    }

    /// <summary>
    /// <c>year-1</c>→<c>year</c> の流年切替わりと、三元九運が変わる年にはその交替を順に並べます。
    /// </summary>
    private static IEnumerable<FengshuiChangeEvent> YearEvents(FengshuiChart chart, IFengshuiCalculationEngine engine, int year)
    {
        // Both the previous and the current board are needed to describe the centre-star move, so
        // adjacent years in the loop build the same board twice.
        var prev = FengshuiCalendarBuilder.BuildAnnual(chart, engine, year - 1);
        var cur = FengshuiCalendarBuilder.BuildAnnual(chart, engine, year);
        // Every yearly event is dated at the start of setsu month 1 of its year, and this is the
        // date the within-window and upcoming filters compare.
        var start = FengshuiSetsuCalendar.StartOf(year, 1);

        // ---- ① 流年の切替わり ----
        // 太歳・歳破の方位は吉方・凶方の言葉で書きます。
        string body = $"流年中宮が{NineStarBoards.ShortName(prev.CenterStar)}から{NineStarBoards.ShortName(cur.CenterStar)}へ。"
                    + $"太歳は{cur.GrandDuke.Kanji()}（本命卦では{cur.GrandDukeStar.Kanji()}・{(cur.GrandDukeStar.IsAuspicious() ? "吉方" : "凶方")}）、"
                    + $"歳破は{cur.YearBreaker.Kanji()}（{cur.YearBreakerStar.Kanji()}・{(cur.YearBreakerStar.IsAuspicious() ? "吉方" : "凶方")}）。"
                    + $"活かす方位は{cur.HighlightDirection.Kanji()}（{cur.HighlightStar.Kanji()}）。"
                    + (cur.CenterStar == 5 ? "五黄が中宮に入る年です。" : $"五黄は{cur.FiveYellowLabel}の宮。");
        // 登録した家の太歳・歳破の宮の飛星。
        var xk = chart.Xuankong;
        if (xk is not null)
        {
            var gd = xk.At(cur.GrandDuke);
            var yb = xk.At(cur.YearBreaker);
            body += $"登録した家では、太歳の宮＝{cur.GrandDuke.Kanji()}（運{gd.BaseStar}・山{gd.MountainStar}・向{gd.FacingStar}）、"
                  + $"歳破の宮＝{cur.YearBreaker.Kanji()}（運{yb.BaseStar}・山{yb.MountainStar}・向{yb.FacingStar}）。";
        }
        yield return new FengshuiChangeEvent(start, CategoryYear,
            $"{year}年に切り替わる（中宮{cur.CenterStar}・{NineStarBoards.ShortName(cur.CenterStar)}）", body);

        // ---- ② 三元九運の交替 ----
        int prevPeriod = engine.PeriodForYear(year - 1);
        int period = engine.PeriodForYear(year);
        // A period event appears only in a year whose period differs from the year before. For
        // example, if the engine gives 8 for year-1 and 9 for year, the period 9 event is emitted
        // for this year only.
        if (period != prevPeriod)
        {
            // 運の境は設定により1月1日または立春。
            var periodStart = chart.Profile.PeriodBoundary == PeriodBoundaryMode.Gregorian
                ? new DateOnly(year, 1, 1)
                : start;
            string periodBody = $"{period}運（中宮{period}・{NineStarBoards.ShortName(period)}）に入ります。"
                          + "三元九運は20年ごとに切り替わります。";
            // 運星の定位方位が本命卦でどの星に当たるか。
            var trigram = NineStarBoards.TrigramOfStar(period);
            // A star with no trigram takes the else branch, which explains the missing
            // home-direction mapping instead of reading a BaZhai star.
            if (trigram is Trigram t)
            {
                var home = t.HomeDirection();
                var reading = chart.BaZhai.Of(home);
                periodBody += $"本命卦の{home.Kanji()}は{reading.Star.Kanji()}"
                    + $"（{reading.Star.RankLabel()}）です。";
            }
            else
            {
                periodBody += "五運は中宮の五黄が運星のため、定位方位による游星の対応はありません。";
            }
            if (xk is not null)
            {
                periodBody += xk.Period == period
                    ? $"登録した家の入居の運（{xk.Period}運）と同じ運です。"
                    : $"登録した家の入居の運は{xk.Period}運で、{period}運とは異なります。";
            }
            // The event is dated at the boundary chosen above, so in Gregorian mode it can come
            // before the yearly event of the same year.
            yield return new FengshuiChangeEvent(periodStart, CategoryPeriod, $"{period}運に入る", periodBody);
        }
    }
}
