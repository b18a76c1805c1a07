/*
 * Builds the input for one appointment on the printed prep sheet. When a customer was resolved, it
 * calculates a chart from their birth data, takes a snapshot for the target date and gathers chart
 * changes since the last session. It keeps at most three changes: past ones newest first, then
 * upcoming ones. If there is no match or the calculation fails, the result carries only the
 * booking fields, plus a reason when one is given.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>今日の鑑定の内容（当日朝に印刷して持参する紙1枚）。</summary>
public static class PrepSheetContentBuilder
{
    /// <summary>
    /// 本日の予約を、顧客・命盤と突き合わせて <see cref="PrepSheetAppointmentInput"/> を組み立てる。
    /// <paramref name="customer"/> は呼び出し側が氏名から解決した顧客。<paramref name="isAmbiguousMatch"/> は
    /// その氏名で顧客が複数名いるとき true で、命盤は出さず再確認を促す値に落とす。
    /// 引数を呼び出し側へ出させてテスト可能にしている（鑑定基準を受けるのと同じ流儀）。
    /// </summary>
    public static PrepSheetAppointmentInput Build(
        IFengshuiCalculationEngine engine,
        AppointmentDto appointment,
        CustomerLookup? customer,
        DateOnly targetDate,
        ReadingSessionDto? lastSession,
        CockpitNoteEntry? lastNote,
        CalculationProfile? calcProfile = null,
        bool isAmbiguousMatch = false)
    {
        // A null customer covers both no match and an ambiguous name match, but only the ambiguous
        // case gets a reason text asking for a manual check.
        if (customer is null)
        {
            return Unmatched(
                appointment,
                isAmbiguousMatch
                    ? "同姓同名の顧客が複数登録されているため、自動での命盤突合を見送りました。顧客管理から対象者を確認し、必要であれば手動で鑑定を実行してください。"
                    : null);
        }

        FengshuiChart chart;
        try
        {
            // A missing birth time defaults to noon (12:00).
            var birth = new BirthProfile(customer.DisplayName, customer.BirthDate, customer.BirthTime ?? new TimeOnly(12, 0), customer.Gender);
            chart = engine.Calculate(birth, calcProfile ?? FengshuiFollowUpDetector.DefaultProfile);
        }
        catch
        {
            // Any exception from building the profile or calculating still yields a row for the
            // appointment, with no chart and no reason.
            return Unmatched(appointment, null);
        }

        var snapshot = FengshuiCockpitSnapshotBuilder.Build(chart, engine, targetDate);

        // The window starts on the local date of the last session, or six months before the target
        // date when there is no session.
        var fromDate = lastSession is not null ? DateOnly.FromDateTime(lastSession.CreatedAt.LocalDateTime) : targetDate.AddMonths(-6);
        if (fromDate >= targetDate)
        {
            // This keeps the window from being empty or reversed: a session dated on the target
            // date of the 10th moves the start to the 9th.
            fromDate = targetDate.AddDays(-1);
        }
        var diff = FengshuiDiffBuilder.Build(chart, engine, fromDate, targetDate, lastSession is not null);
        // Take(3) runs after the concatenation, so upcoming changes appear only when fewer than
        // three past changes exist; for example, 2 past and 4 upcoming give 2 past and 1 upcoming.
        var changes = diff.SinceLast.OrderByDescending(c => c.Date).Select(c => new PrepSheetChange(c.Date, c.Category, c.Title, IsUpcoming: false))
            .Concat(diff.Upcoming.Select(c => new PrepSheetChange(c.Date, c.Category, c.Title, IsUpcoming: true)))
            .Take(3)
            .ToList();

        var lastReadingSummary = lastSession is not null ? $"{lastSession.CreatedAt.ToLocalTime():yyyy/MM/dd} {lastSession.Theme}" : null;
        var lastNoteSummary = lastNote is null ? null : Truncate(lastNote.Text, 220);

        return new PrepSheetAppointmentInput(
            appointment.CustomerName,
            appointment.ScheduledAt,
            appointment.Theme,
            appointment.Status,
            appointment.Memo,
            chart,
            snapshot,
            lastReadingSummary,
            lastNoteSummary,
            changes);
    }

    private static string? Truncate(string text, int maxLength)
    {
        var trimmed = text.Trim();
        // Text over the limit is cut to maxLength characters and gets an ellipsis, so a
        // 250-character note becomes 220 characters plus "…".
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }

    /// <summary>
    /// Chart, snapshot, last theme and note summary are null and the change list is empty, so the
    /// sheet can still show the booking.
    /// </summary>
    private static PrepSheetAppointmentInput Unmatched(AppointmentDto appointment, string? reason) =>
        new(appointment.CustomerName, appointment.ScheduledAt, appointment.Theme, appointment.Status, appointment.Memo, null, null, null, null, Array.Empty<PrepSheetChange>(), reason);

    /// <summary>顧客突合（Prototype 界面が氏名から組む）に渡す最小表現。 Storage 型を Application に持ち込まない。</summary>
    public sealed record CustomerLookup(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender);
}

/// <summary>準備シート 1 件（予約 1 件）。命盤が引けないときは Chart・Snapshot が null。</summary>
public sealed record PrepSheetAppointmentInput(
    string CustomerName,
    DateTimeOffset ScheduledAt,
    string Theme,
    string Status,
    string Memo,
    FengshuiChart? Chart,
    FengshuiCockpitSnapshot? Snapshot,
    string? LastReadingSummary,
    string? LastCockpitNoteSummary,
    IReadOnlyList<PrepSheetChange> RecentChanges,
    string? UnmatchedReason = null);

/// <summary>前回からの（または直近の）命盤の変化 1 件。</summary>
public sealed record PrepSheetChange(DateOnly Date, string Kind, string Title, bool IsUpcoming);
