/*
 * Collects upcoming follow-up dates for customers without storing anything. The engine computes
 * each customer's chart. FengshuiDiffBuilder then supplies the changes between today and the
 * horizon, and the next birthday is added if it falls inside the window. Detect handles one
 * customer; DetectAll concatenates every customer's list and sorts it by date, then by name.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>「うちの風水年」フォロー時点。</summary>
public sealed record FollowUpEvent(
    string CustomerId, string CustomerName, DateOnly Date, string Kind, string Title, string Detail);

/// <summary>フォロー既定種別。</summary>
public static class FollowUpKinds
{
    public const string Year = "流年の切替わり";
    public const string Period = "三元九運の切替わり";
    public const string Birthday = "誕生日";
    public static readonly IReadOnlyList<string> All = [Year, Period, Birthday];
}

/// <summary>顧客の風水暦から近い切替えを取り出す。永続化しない・派生計算。</summary>
public static class FengshuiFollowUpDetector
{
    /// <summary>既定の算出プロファイル（指定が無いときに使う）。</summary>
    public static readonly CalculationProfile DefaultProfile = new("FENGSHUI_STANDARD", "標準（八宅・立春境界）",
        YearBoundaryMode.Lichun, GenderRule.ByGender, XuankongPlateMode.XiaGua, PeriodBoundaryMode.Lichun);

    /// <summary>1顧客ぶんの近い切替え（今日から1〜3か月以内）。流年・玄空元運・誕生日。</summary>
    public static IReadOnlyList<FollowUpEvent> Detect(
        IFengshuiCalculationEngine engine, string customerId, string customerName,
        DateOnly birthDate, TimeOnly? birthTime, FortuneKit.Domain.Gender gender,
        DateOnly today, int months, CalculationProfile? calcProfile = null)
    {
        var list = new List<FollowUpEvent>();
        // The window is 1 to 3 months whatever is asked, e.g. months 6 gives three months and 0
        // gives one.
        var to = today.AddMonths(Math.Clamp(months, 1, 3));
        FengshuiChart chart;
        try
        {
            // 保存済みの算出プロファイルを尊重する
            chart = engine.Calculate(
                new BirthProfile(customerName, birthDate, birthTime ?? new TimeOnly(12, 0), gender),
                calcProfile ?? DefaultProfile);
        }
        catch { return list; }

        // 流年・元運の切替えは共通の変更検知と同じ基準
        var diff = FengshuiDiffBuilder.Build(chart, engine, today, to, hasPriorReading: true);
        foreach (var e in diff.SinceLast)
        {
            // Each diff entry's Category becomes the event Kind unchanged.
            list.Add(new FollowUpEvent(customerId, customerName, e.Date, e.Category, e.Title, e.Detail));
        }

        // 誕生日
        var bd = NextBirthday(birthDate, today);
        // The window end is inclusive, and the title age is a plain year difference, e.g. born
        // 1990-05-10 with bd 2025-05-10 gives 35歳.
        if (bd <= to) list.Add(new FollowUpEvent(customerId, customerName, bd, FollowUpKinds.Birthday,
            $"{bd.Year - birthDate.Year}歳の誕生日", $"{bd:M月d日}"));

        // OrderBy is stable, so on the same date diff events stay ahead of the birthday.
        return list.OrderBy(e => e.Date).ToList();
    }

    /// <summary>顧客群ぶんを集めて時系列に。</summary>
    public static IReadOnlyList<FollowUpEvent> DetectAll(
        IFengshuiCalculationEngine engine,
        IEnumerable<(string Id, string Name, DateOnly Birth, TimeOnly? Time, FortuneKit.Domain.Gender Gender)> customers,
        DateOnly today, int months, CalculationProfile? calcProfile = null)
    {
        var all = new List<FollowUpEvent>();
        foreach (var c in customers)
            all.AddRange(Detect(engine, c.Id, c.Name, c.Birth, c.Time, c.Gender, today, months, calcProfile));
        // Ties on date are broken by ordinal name comparison; equal names keep customer order.
        return all.OrderBy(e => e.Date).ThenBy(e => e.CustomerName, StringComparer.Ordinal).ToList();
    }

    public static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        // The day is clamped to the month length, so a 2月29日 birth becomes 2月28日 in a non-leap
        // year.
        var day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month));
        var thisYear = new DateOnly(today.Year, birthDate.Month, day);
        // Strictly after today: a birthday falling today returns next year's date, which lies
        // beyond any window of three months or less.
        if (thisYear > today) return thisYear;
        day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
        return new DateOnly(today.Year + 1, birthDate.Month, day);
    }
}
