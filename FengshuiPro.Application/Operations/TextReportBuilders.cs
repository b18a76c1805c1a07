/*
 * Turns a text report request into the file body: a plain-text layout and the same content as RTF
 * (Unicode characters escaped as \uN so Word reads Japanese text without a code page).
 */
using System.Text;

namespace FengshuiPro.Application.Operations;

/// <summary>整形テキスト（.txt）の本文。</summary>
public static class PlainTextReportBuilder
{
    /// <summary>
    /// Writes each block as one line; the heading flag has no effect in plain text.
    /// </summary>
    public static string Build(TextReportExportRequest request)
    {
        var sb = new StringBuilder();
        foreach (var (text, _) in Blocks(request)) sb.AppendLine(text);
        return sb.ToString();
    }

    /// <summary>帳票の行（本文と見出しかどうか）。見出し・顧客情報・サマリー（本命卦・八宅）・本文・鑑定士欄の順。</summary>
    internal static IEnumerable<(string Text, bool Heading)> Blocks(TextReportExportRequest request)
    {
        yield return ($"{request.CustomerName} 様　風水鑑定書", true);
        yield return ($"テーマ：{request.Theme}　流派：{request.RuleSetName}", false);
        yield return ("", false);
        // Only summary lines in the relevant groups are kept; when none remain, the heading and
        // its blank line are left out too.
        var summary = request.SummaryLines.Where(l => TextReportSections.RelevantSummaryGroups.Contains(l.Group)).ToList();
        if (summary.Count > 0)
        {
            yield return ("■命盤の要点", true);
            foreach (var l in summary)
                yield return ($"・{l.Label}：{l.Value}" + (string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）"), false);
            yield return ("", false);
        }
        // CRLF is reduced to LF before splitting so no line keeps a CR; a line starting with 【
        // counts as a heading.
        foreach (var line in request.ReadingText.Replace("\r\n", "\n").Split('\n'))
            yield return (line, line.StartsWith('【'));
        yield return ("", false);
        yield return (TextReportSections.MessagePlaceholderHeading, true);
        yield return (TextReportSections.MessagePlaceholderBody, false);
        // The blank line is written whenever a profile exists, even if all four fields are blank
        // and skipped.
        if (request.Profile is { } p)
        {
            yield return ("", false);
            foreach (var s in new[] { p.Brand, p.PractitionerName, p.Contact, p.Disclaimer }.Where(s => !string.IsNullOrWhiteSpace(s)))
                yield return (s, false);
        }
    }
}

/// <summary>Word で開けるリッチテキスト（.rtf）の本文。</summary>
public static class RtfReportBuilder
{
    public static string Build(TextReportExportRequest request)
    {
        // Code page 932 and font charset 128 are declared for readers without Unicode support;
        // fs22 is in half-points, so the body is 11 pt.
        var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg932\deff0{\fonttbl{\f0\fnil\fcharset128 MS Mincho;}}\f0\fs22" + "\n");
        foreach (var (text, heading) in PlainTextReportBuilder.Blocks(request))
            sb.Append(heading ? @"{\b\fs26 " : "{").Append(Escape(text)).Append("}\\par\n");
        return sb.Append('}').ToString();
    }

    private static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            if (ch is '\\' or '{' or '}') sb.Append('\\').Append(ch);
            else if (ch < 128) sb.Append(ch);
            else sb.Append(@"\u").Append((short)ch).Append('?');
        }
        return sb.ToString();
    }
}
