/*
 * Builds iCalendar (RFC 5545) text from appointments: one VEVENT per appointment that starts within
 * [fromDate, fromDate + days), one hour long, in UTC, with text values escaped and lines folded.
 */
using System.Text;
using FortuneKit.Application.Practice;

namespace FengshuiPro.Application.Operations;

public static class IcsCalendarBuilder
{
    /// <summary>
    /// Keeps only appointments whose local start time falls in [from, to) and writes them in start
    /// order. It returns the text with the number of events written. With no match the calendar
    /// still has its header and footer and the count is 0.
    /// </summary>
    public static (string Content, int EventCount) Build(IReadOnlyList<AppointmentDto> appointments, DateOnly fromDate, int days)
    {
        var from = fromDate.ToDateTime(TimeOnly.MinValue);
        // Negative days clamp to 0, so to equals from and no appointment matches.
        var to = from.AddDays(Math.Max(days, 0));
        var sb = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//FengshuiPro//Appointments//JA\r\nCALSCALE:GREGORIAN\r\n");
        var count = 0;
        // Taken once, so every event in one build shares the same DTSTAMP.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        foreach (var a in appointments.Where(a => a.ScheduledAt.LocalDateTime >= from && a.ScheduledAt.LocalDateTime < to).OrderBy(a => a.ScheduledAt))
        {
            count++;
            var start = a.ScheduledAt.UtcDateTime;
            sb.Append("BEGIN:VEVENT\r\n");
            Line(sb, "UID:" + a.AppointmentId + "@fengshuipro");
            Line(sb, "DTSTAMP:" + stamp);
            Line(sb, "DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss'Z'"));
            Line(sb, "DTEND:" + start.AddHours(1).ToString("yyyyMMdd'T'HHmmss'Z'"));
            Line(sb, "SUMMARY:" + Escape($"{a.CustomerName} 様　{a.Theme}"));
            Line(sb, "DESCRIPTION:" + Escape($"{a.Status} {a.Memo}".Trim()));
            sb.Append("END:VEVENT\r\n");
        }
        return (sb.Append("END:VCALENDAR\r\n").ToString(), count);
    }

    /// <summary>
    /// Backslash is replaced first so the backslashes added for ; and , are not doubled. CRLF is
    /// replaced before LF so a CRLF becomes a single \n with no stray CR.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>75 オクテットを超える行は折り返す（続きの行は空白で始める）。</summary>
    private static void Line(StringBuilder sb, string line)
    {
        // Counts UTF-8 octets on the current physical line, restarting at 1 after a fold for the
        // leading space. E.g. 30 three-byte characters: the 26th would reach 78, so 25 stay and
        // the continuation holds the space and 5 characters.
        var bytes = 0;
        foreach (var ch in line)
        {
            var n = Encoding.UTF8.GetByteCount(ch.ToString());
            if (bytes + n > 75) { sb.Append("\r\n "); bytes = 1; }
            sb.Append(ch);
            bytes += n;
        }
        sb.Append("\r\n");
    }
}
