/*
 * Removes premium-only deep-reading sections from free-edition reading text: a line whose
 * bracketed heading ends with the shared suffix starts a cut that runs up to the next bracketed
 * heading. Text without such a heading comes back unchanged.
 */
using System.Text.Json;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// プロプレミアム限定機能の判定・統制語彙。
/// 「の深読み」見出しは、占断DTO・解説文庫コーパス・一生鑑定本文生成にまたがる全機能で共通の
/// プロプレミアム限定スロットであり、自由版では一切表示も出力ファイルへの出力もしない。
/// 見出し名だけのハードコードを各所に散らばらせず、ここを唯一の真実とする。
/// </summary>
public static class PremiumDeepDive
{
    /// <summary>プロプレミアム限定スロット共通の見出し末尾</summary>
    public const string HeadingSuffix = "の深読み";

    /// <summary>見出し（【】の中身）が深読みスロットかどうか</summary>
    public static bool IsDeepDiveHeading(string heading) =>
        heading.EndsWith(HeadingSuffix, StringComparison.Ordinal);

    /// <summary>
    /// 本文テキストから深読みスロットを除去する（自由版生成の本文ゲート）。
    /// 「【…の深読み】」見出しから次の【見出し】（= 次のスロット）直前までを丸ごと除く。
    /// 入力に深読みマーカーが無ければ入力をそのまま返す。
    /// </summary>
    public static string ExcludeDeepDiveSections(string readingText)
    {
        if (string.IsNullOrEmpty(readingText) ||
            !readingText.Contains("の深読み】", StringComparison.Ordinal))
        {
            return readingText;
        }

        // CRLF is folded to LF before splitting, so text that had sections removed is returned
        // LF-joined even when the input used CRLF.
        var lines = readingText.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>(lines.Length);
        var skipping = false;
        var removed = false;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // Only a line that begins with 【 counts as a heading, and every heading resets
            // skipping, so a deep-reading section ends exactly where the next heading starts.
            if (line.StartsWith('【') && line.Contains('】'))
            {
                var heading = line.Substring(1, line.IndexOf('】') - 1);
                skipping = IsDeepDiveHeading(heading);
                if (skipping)
                {
                    removed = true;
                }
            }

            if (!skipping)
            {
                kept.Add(raw);
            }
        }

        // Example: 【A】,x,【Bの深読み】,y,【C】,z yields 【A】,x,【C】,z. Trailing whitespace is trimmed only
        // when something was removed.
        return removed ? string.Join("\n", kept).TrimEnd() : readingText;
    }
}
