/*
 * Maps dates to fengshui (year, month) using a fixed table of month-start days. Months are
 * numbered 1 to 12 from the February start, and month 12 begins in January of the following
 * calendar year. A fengshui year therefore runs from 2月4日 to the next 2月3日. StartOf and EndOf read
 * bounds from the table, Of searches them backwards, and SpanLabel formats them.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 風水の年月の層。月は節入り基準・月支は<b>寅から始める12支</b>、年は<b>立春基準</b>。
/// 節入りは毎年ほぼ同じ日付の固定表で扱い、判定は<b>月境</b>で行う。
/// </summary>
public static class FengshuiSetsuCalendar
{
    /// <summary>支の並び（立春から寅）。</summary>
    private static readonly string[] BranchNames =
        ["寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥", "子", "丑"];

    /// <summary>支名（月番号1〜12＝寅卯…：立春から寅月）。</summary>
    public static string BranchName(int monthIndex) => BranchNames[monthIndex - 1];

    /// <summary>月境（節入り。(月, 開始日)の12本）。</summary>
    private static readonly (int M, int D)[] StartMonthDays =
        [(2, 4), (3, 6), (4, 5), (5, 5), (6, 6), (7, 7), (8, 7), (9, 8), (10, 8), (11, 7), (12, 7), (1, 6)];

    /// <summary>月番号の開始日（月は寅から：monthIndex 1＝二月の節入り〜12＝翌年一月の節入り）。</summary>
    public static DateOnly StartOf(int fengshuiYear, int monthIndex)
    {
        // monthIndex must be 1 to 12, or the array index throws.
        var (m, d) = StartMonthDays[monthIndex - 1];
        // Only month 12 moves to the next year, e.g. StartOf(2024, 12) is 2025-01-06.
        return new DateOnly(monthIndex == 12 ? fengshuiYear + 1 : fengshuiYear, m, d);
    }

    /// <summary>月番号の最終日（次の月境の前日）。</summary>
    public static DateOnly EndOf(int fengshuiYear, int monthIndex) =>
        monthIndex == 12 ? StartOf(fengshuiYear + 1, 1).AddDays(-1) : StartOf(fengshuiYear, monthIndex + 1).AddDays(-1);

    /// <summary>日付から風水の(年, 月)（月境で判定）。立春前はその前の年に属する。</summary>
    public static (int FengshuiYear, int MonthIndex) Of(DateOnly date)
    {
        // The newest start on or before the date wins; 2025-01-03 falls before 2025-01-06 and
        // resolves to (2024, 11), and 2025-01-10 resolves to (2024, 12).
        for (int y = date.Year; y >= date.Year - 1; y--)
            for (int i = 12; i >= 1; i--)
                if (StartOf(y, i) <= date) return (y, i);
        return (date.Year - 1, 12);
    }

    /// <summary>月番号の表示範囲（「2月4日頃〜3月5日頃」）。</summary>
    public static string SpanLabel(int fengshuiYear, int monthIndex)
    {
        var s = StartOf(fengshuiYear, monthIndex);
        var e = EndOf(fengshuiYear, monthIndex);
        // Only month and day are shown, with 頃 because the table uses fixed days rather than exact
        // solar terms.
        return $"{s.Month}月{s.Day}日頃〜{e.Month}月{e.Day}日頃";
    }
}
