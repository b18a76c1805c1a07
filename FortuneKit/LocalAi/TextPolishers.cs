/*
 * Reading-text polishing. The local model polishes one 【section】 at a time under the given system
 * prompt; an answer that drops the section's heading, or no answer at all, sends the whole text to
 * the offline polisher instead. The offline polisher changes no wording: it tidies spaces and blank
 * lines, drops a line repeated right after itself and ends the text with the note.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

/// <summary>整えた本文、軽量AIを使ったか、状態表示の文、処理の覚え書き。</summary>
public sealed record PolishResult(string Text, bool UsedLocalModel, string Mode, IReadOnlyList<string> Notes);

public interface ILocalTextPolisher
{
    Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>
/// Polishes one section at a time through the host. It hands the whole original text to the
/// fallback when the host is unavailable, a section gets no reply, or a reply loses its heading, so
/// a result never mixes model and offline sections.
/// </summary>
public sealed class LlamaServerTextPolisher : ILocalTextPolisher
{
    private readonly LlamaServerHost _host;
    private readonly string _systemPrompt;
    private readonly ILocalTextPolisher _fallback;

    public LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, ILocalTextPolisher fallback)
    {
        _host = host;
        _systemPrompt = systemPrompt;
        _fallback = fallback;
    }

    public async Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        if (!_host.IsAvailable())
        {
            return await FallbackAsync(text, "軽量AI（llama-server とモデル）が見つからないため、オフライン整形を使いました。", cancellationToken);
        }

        var polished = new List<string>();
        foreach (var section in OfflineTextPolisher.SplitSections(text))
        {
            // The heading runs up to and including the first 】; a first section starting with 【
            // but lacking 】 gives an empty heading, which every answer passes.
            var heading = section.StartsWith('【') ? section[..(section.IndexOf('】') + 1)] : null;
            // The limit passed is twice the section length plus 256, so a 400-character section
            // gives 1056.
            var answer = await _host.ChatAsync(_systemPrompt, section, section.Length * 2 + 256, cancellationToken);
            if (answer is null)
            {
                return await FallbackAsync(text, "軽量AIが応答しなかったため、オフライン整形を使いました。", cancellationToken);
            }
            if (heading is not null && !answer.StartsWith(heading, StringComparison.Ordinal))
            {
                return await FallbackAsync(text, $"軽量AIの出力で見出し{heading}が崩れたため、オフライン整形を使いました。", cancellationToken);
            }
            polished.Add(answer);
        }
        // Sections are rejoined with a blank line, the same separator the offline polisher uses.
        return new PolishResult(string.Join("\n\n", polished), true, "軽量AIで文章を整えました。",
            new[] { $"モデル: {Path.GetFileName(_host.ModelPath)}", $"{polished.Count} 節を整えました。" });
    }

    private async Task<PolishResult> FallbackAsync(string text, string reason, CancellationToken cancellationToken)
    {
        var result = await _fallback.PolishAsync(text, cancellationToken);
        // The reason goes before the fallback's own notes; the record copy keeps the fallback's
        // text, flag and mode.
        return result with { Notes = result.Notes.Prepend(reason).ToList() };
    }
}

/// <summary>
/// Works without the model. The note is appended only when non-blank and not already in the body,
/// so polishing twice adds it once.
/// </summary>
public sealed class OfflineTextPolisher : ILocalTextPolisher
{
    private readonly string _note;

    public OfflineTextPolisher(string note) => _note = note;

    public Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        // Sections that tidy down to nothing are dropped before counting, so the note reports only
        // sections kept.
        var sections = SplitSections(text).Select(TidySection).Where(s => s.Length > 0).ToList();
        var body = string.Join("\n\n", sections);
        var notes = new List<string> { $"{sections.Count} 節の空白と改行を整えました（文言は変えていません）。" };
        if (!string.IsNullOrWhiteSpace(_note) && !body.Contains(_note.Trim(), StringComparison.Ordinal))
        {
            // An empty body becomes just the note, with no leading blank line.
            body = body.Length == 0 ? _note.Trim() : body + "\n\n" + _note.Trim();
            notes.Add("注意書きを末尾に添えました。");
        }
        return Task.FromResult(new PolishResult(body, false, "オフライン整形で文章を整えました。", notes));
    }

    /// <summary>行頭の【見出し】ごとに本文を分ける（最初の見出しより前の文もひとつの節）。</summary>
    internal static List<string> SplitSections(string text)
    {
        var sections = new List<string>();
        var current = new StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A section starts at a line whose trimmed start is 【 and which contains 】, but only
            // once something non-blank is collected, so leading blank lines never form a section
            // alone.
            if (line.TrimStart().StartsWith('【') && line.Contains('】') && current.ToString().Trim().Length > 0)
            {
                sections.Add(current.ToString().Trim());
                current.Clear();
            }
            // Indentation is stripped only from 【 lines; other lines keep theirs.
            current.Append(line.TrimStart().StartsWith('【') ? line.TrimStart() : line).Append('\n');
        }
        if (current.ToString().Trim().Length > 0)
        {
            sections.Add(current.ToString().Trim());
        }
        return sections;
    }

    private static string TidySection(string section)
    {
        var lines = new List<string>();
        foreach (var raw in section.Split('\n'))
        {
            // Trailing blanks go, and runs of two or more spaces or tabs after a non-space become
            // one space; leading indentation stays because the lookbehind needs a non-space.
            var line = Regex.Replace(raw.TrimEnd(), "(?<=\\S)[ \\t]{2,}", " ");
            var blank = line.Trim().Length == 0;
            // A blank line is skipped at the start or after another blank; a non-blank line is
            // skipped when equal to the line kept just before it, so A, A, blank, blank, B gives
            // A, blank, B.
            if (blank ? lines.Count == 0 || lines[^1].Length == 0 : lines.Count > 0 && lines[^1] == line)
            {
                continue;
            }
            lines.Add(blank ? "" : line);
        }
        return string.Join("\n", lines).Trim();
    }
}
