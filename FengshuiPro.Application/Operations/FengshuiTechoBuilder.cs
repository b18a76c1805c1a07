/*
 * Computes the year board once, then builds each month board for months 1 to 12 and walks that
 * month's dates, keeping only days whose day mark is ◎ or ○. Each kept day carries year and month
 * context.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// Builds the data for the 手帳 (techo) pages: the annual board of the
/// fengshui year, and for each of its twelve months the month board plus the
/// 月別おすすめ日取り — every day of the month marked ◎ or ○.
/// Every figure here comes from the same board methods as the year / month / day boards.
/// </summary>
public static class FengshuiTechoBuilder
{
    /// <summary>
    /// Indexed by the integer value of DayOfWeek, which starts at Sunday = 0, so Wednesday (3)
    /// gives "水".
    /// </summary>
    private static readonly string[] Weekdays =
        ["日", "月", "火", "水", "木", "金", "土"];

    public static TechoData Build(
        FengshuiChart chart, IFengshuiCalculationEngine engine, int fengshuiYear)
    {
        // Built once outside the loop because every kept day repeats the year's 太歳 and 歳破 from
        // this board.
        var annual = FengshuiCalendarBuilder.BuildAnnual(chart, engine, fengshuiYear);
        var months = new List<TechoMonthPage>(12);

        for (var monthNo = 1; monthNo <= 12; monthNo++)
        {
            var month = FengshuiCalendarBuilder.BuildMonth(chart, engine, fengshuiYear, monthNo);
            var days = new List<TakujitsuDay>();

            // Both bounds are inclusive; if End were before Start, the month would get an empty
            // day list.
            for (var d = month.Start; d <= month.End; d = d.AddDays(1))
            {
                var evaluation = FengshuiDayMarks.Evaluate(chart, d);
                // Any other mark, including null, drops the day, so a month may end up with no
                // good days.
                if (evaluation.Mark is not ("◎" or "○"))
                {
                    continue;
                }

                // The month label, usable-auspicious value and affliction text are the same for
                // every day in one month.
                days.Add(new TakujitsuDay(
                    d,
                    Weekdays[(int)d.DayOfWeek],
                    evaluation.Mark,
                    evaluation.Note,
                    evaluation.Branch,
                    $"{fengshuiYear}年{month.Branch}月",
                    month.UsableAuspicious,
                    $"太歳{annual.GrandDuke.Kanji()}／歳破{annual.YearBreaker.Kanji()}／五黄{month.FiveYellowLabel}"));
            }

            months.Add(new TechoMonthPage(month, days));
        }

        return new TechoData(fengshuiYear, annual, months);
    }
}
