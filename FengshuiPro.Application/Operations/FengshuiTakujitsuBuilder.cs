/*
 * Searches a run of dates for good days for a chosen purpose, grading each day with
 * FengshuiDayMarks and passing only ◎ and ○ days on to direction filtering. Each kept day's annual
 * and monthly boards are built once and cached. A direction stays only if its star is preferred
 * for the purpose and it avoids the grand duke, year breaker and month's five yellow. Purpose
 * helpers supply labels and rationale text built from the same preferred stars.
 */
#nullable enable

namespace FengshuiPro.Application.Operations;

using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

/// <summary>択日の目的（表示文言）。星への対応は <see cref="FengshuiTakujitsuPurposes.PreferredStars"/>。</summary>
public static partial class FengshuiTakujitsuPurposes
{
    /// <summary>
    /// Fixed order: Move, Rearrange, ShopOpen.
    /// </summary>
    public static IReadOnlyList<FengshuiTakujitsuPurpose> All { get; } =
        [FengshuiTakujitsuPurpose.Move, FengshuiTakujitsuPurpose.Rearrange, FengshuiTakujitsuPurpose.ShopOpen];

    /// <summary>コア名で大文字小文字を無視して照合（空・未知は null）。</summary>
    public static FengshuiTakujitsuPurpose? Parse(string? text) =>
        (text ?? "").Trim().ToLowerInvariant() switch
        {
            "move" or "引っ越し" or "引越し" or "引越" => FengshuiTakujitsuPurpose.Move,
            "rearrange" or "模様替え" => FengshuiTakujitsuPurpose.Rearrange,
            "shop" or "open" or "shopopen" or "開店" => FengshuiTakujitsuPurpose.ShopOpen,
            _ => null
        };

    /// <summary>
    /// Any value other than Move or Rearrange falls through to the shop-opening label.
    /// </summary>
    public static string Label(FengshuiTakujitsuPurpose p) => p switch
    {
        FengshuiTakujitsuPurpose.Move => "引越し",
        FengshuiTakujitsuPurpose.Rearrange => "模様替え",
        _ => "開店"
    };

    /// <summary>補足カードの文案（日付は出さず目的だけ明示）。</summary>
    public static string Rationale(FengshuiTakujitsuPurpose p)
    {
        // Each preferred star becomes kanji＝domain text, and the entries are joined with a
        // full-width slash.
        var stars = string.Join("／", PreferredStars(p).Select(s => $"{FengshuiEnumExtensions.Kanji(s)}＝{FengshuiEnumExtensions.DomainText(s)}"));
        return p switch
        {
            FengshuiTakujitsuPurpose.Move => $"転居は本命卦の四吉方から選びます（{stars}）。",
            FengshuiTakujitsuPurpose.Rearrange => $"家具の配置換えなど暮らしを整える作業は、次の吉方を中心に考えます（{stars}）。",
            _ => $"開店は発展と人の縁を支える次の吉方を中心に考えます（{stars}）。"
        };
    }
}

/// <summary>択日上欄（目的別）の1日。月盤のカード文言を流用し、新しい星数値は作らない。</summary>
public sealed record TakujitsuDay(
    DateOnly Date,
    string Weekday,
    string Mark,
    string? Note,
    string Branch,
    string SetsuMonthLabel,
    IReadOnlyList<DirectionReading> UsableDirections,
    string AvoidText);

/// <summary>目的別・吉日探しの結果。</summary>
public sealed record TakujitsuPurposeResult(
    FengshuiTakujitsuPurpose Purpose,
    IReadOnlyList<EightStar> PreferredStars,
    IReadOnlyList<TakujitsuDay> Candidates,
    int AvoidDayCount);

/// <summary>
/// 目的別・吉日探し（択日）。太歳・歳破・五黄と重なる方位は候補から外す。
/// 判定は既存の <see cref="FengshuiDayMarks.Evaluate"/>（◎／○／△）に限る。新しい暦数値は作らない。
/// </summary>
public static class FengshuiTakujitsuBuilder
{
    public const int MinDays = 7;
    public const int MaxDays = 366;
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    /// <summary>
    /// Keeps the search between one week and one year: 3 becomes 7, 400 becomes 366, and 30 stays
    /// 30.
    /// </summary>
    public static int ClampDays(int days) => Math.Clamp(days, MinDays, MaxDays);

    public static TakujitsuPurposeResult Build(
        FengshuiChart chart, IFengshuiCalculationEngine engine,
        FengshuiTakujitsuPurpose purpose, DateOnly from, int days)
    {
        days = ClampDays(days);
        var preferred = FengshuiTakujitsuPurposes.PreferredStars(purpose);
        // Boards are cached per fengshui year and per (year, month index). A 30-day range inside
        // one setsu month therefore builds one annual board and one monthly board.
        var annualByYear = new Dictionary<int, AnnualBoardInfo>();
        var monthByKey = new Dictionary<(int Year, int Idx), MonthBoardInfo>();
        var candidates = new List<TakujitsuDay>();
        int avoidDays = 0;

        for (int i = 0; i < days; i++)
        {
            var date = from.AddDays(i);
            var mark = FengshuiDayMarks.Evaluate(chart, date);
            // △ days are counted before the filter, so AvoidDayCount covers the whole range, not
            // only the kept candidates. Any other mark is neither counted nor kept.
            if (mark.Mark == "△") avoidDays++;
            if (mark.Mark is not ("◎" or "○")) continue;

            // The setsu calendar, not the civil calendar, decides which year and month boards
            // apply.
            var (fengshuiYear, monthIndex) = FengshuiSetsuCalendar.Of(date);
            if (!annualByYear.TryGetValue(fengshuiYear, out var annual))
                annualByYear[fengshuiYear] = annual = FengshuiCalendarBuilder.BuildAnnual(chart, engine, fengshuiYear);
            if (!monthByKey.TryGetValue((fengshuiYear, monthIndex), out var month))
                monthByKey[(fengshuiYear, monthIndex)] = month = FengshuiCalendarBuilder.BuildMonth(chart, engine, fengshuiYear, monthIndex);

            // Keeps directions whose star is preferred for the purpose, minus the grand duke, year
            // breaker and month's five yellow, listed by ascending Rank().
            var best = chart.BaZhai.Directions
                .Where(d => preferred.Contains(d.Star))
                .Where(d => d.Direction != annual.GrandDuke && d.Direction != annual.YearBreaker && d.Direction != month.FiveYellow)
                .OrderBy(d => d.Star.Rank())
                .ToList();
            // A ◎ or ○ day with no usable preferred direction is dropped without being counted
            // anywhere.
            if (best.Count == 0) continue;

            var avoid = $"太歳{annual.GrandDuke.Kanji()}／歳破{annual.YearBreaker.Kanji()}／五黄{month.FiveYellowLabel}";
            // DayOfWeek counts Sunday as 0, which matches the Weekdays array starting at 日.
            candidates.Add(new TakujitsuDay(date, Weekdays[(int)date.DayOfWeek],
                mark.Mark, mark.Note, mark.Branch, $"{fengshuiYear}年{month.Branch}月", best, avoid));
        }

        // 暦上の早い順では本命卦に近い理想日（◎）が後ろへ埋もれてしまうので、判定を先に（◎→○）並べ替える。
        var ordered = candidates.OrderBy(c => c.Mark == "◎" ? 0 : 1).ThenBy(c => c.Date).ToList();
        return new TakujitsuPurposeResult(purpose, preferred, ordered, avoidDays);
    }
}
