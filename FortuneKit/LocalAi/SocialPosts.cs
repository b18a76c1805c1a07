/*
 * Social-post drafts from a chart's topic summary ("label: value" fields split by ／). The forbidden
 * terms (the customer's names, each also split at spaces into surname and given name) are taken
 * out of everything before it is written or sent to the model, so no draft names anyone.
 */
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

public sealed record SocialPostRequest(string TopicSummary, IReadOnlyList<string> HashtagSeeds, IReadOnlyList<string> ForbiddenTerms);

/// <summary>下書き本文、軽量AIを使ったか、状態表示の文。</summary>
public sealed record SocialPostResult(string Text, bool UsedLocalModel, string Mode);

public interface ISocialPostGenerator
{
    Task<SocialPostResult> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Builds the draft without the model: a fixed title line, one bullet per summary field, a fixed
/// closing line and the hashtag line when any tag survives.
/// </summary>
public sealed class OfflineSocialPostComposer : ISocialPostGenerator
{
    public Task<SocialPostResult> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        var lines = new List<string> { "風水のワンポイント" };
        // Scrubbing happens before splitting, so a name inside any field is already gone from the
        // bullets; fields are cut at ／ and at line breaks.
        foreach (var field in Scrub(request.TopicSummary, request.ForbiddenTerms).Split('／', '\n'))
        {
            // Splits only at the first ASCII or full-width colon, so "吉方位: 東: 北" gives label 吉方位
            // and value "東: 北".
            var parts = field.Split(new[] { ':', '：' }, 2);
            var label = parts[0].Trim();
            var value = parts.Length > 1 ? parts[1].Trim() : "";
            if (label.Length > 0 && value.Length > 0)
            {
                lines.Add($"・{label}：{value}");
            }
            else if (label.Length > 0 && parts.Length == 1)
            {
                // A field with no colon becomes a bare bullet, while a label followed by a colon
                // and nothing else is dropped.
                lines.Add("・" + label);
            }
        }
        lines.Add("ご自身の本命卦と吉方位を、お部屋づくりの参考にしてみてください。");
        var tags = Hashtags(request);
        if (tags.Length > 0)
        {
            lines.Add(tags);
        }
        return Task.FromResult(new SocialPostResult(string.Join("\n", lines), false, "オフラインの定型文で下書きを作りました。"));
    }

    /// <summary>禁止語（と、空白で分けたその各部分）を、後に続く敬称ごと取り除く。</summary>
    internal static string Scrub(string text, IReadOnlyList<string> forbiddenTerms)
    {
        // Each term counts whole and also as its parts split at ASCII or full-width spaces, so "A
        // B" yields "A B", "A" and "B". Longest first means a full name goes in one pass with its
        // space, not part by part leaving the space behind.
        var terms = forbiddenTerms
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .SelectMany(t => t.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries).Prepend(t.Trim()))
            .Distinct()
            .OrderByDescending(t => t.Length);
        foreach (var term in terms)
        {
            // Matching is literal and case-sensitive, and one optional honorific right after the
            // term goes with it, so "Aさん" becomes empty.
            text = Regex.Replace(text, Regex.Escape(term) + "(様|さま|さん|氏)?", "");
        }
        return text;
    }

    /// <summary>
    /// Each seed loses every #, ＃ and whitespace character, so "# 風水 " becomes #風水. Seeds empty
    /// after that, or that Scrub would change, are left out, and repeats after cleaning appear
    /// once.
    /// </summary>
    internal static string Hashtags(SocialPostRequest request) =>
        string.Join(" ", request.HashtagSeeds
            .Select(s => Regex.Replace(s, "[#＃\\s]", ""))
            .Where(s => s.Length > 0 && Scrub(s, request.ForbiddenTerms) == s)
            .Distinct()
            .Select(s => "#" + s));
}

/// <summary>軽量AIで下書きを書き、使えない・応答しない時はオフラインの定型文へ。</summary>
public sealed class LlamaServerSocialPostGenerator : ISocialPostGenerator
{
    private const string SystemPrompt =
        "あなたは風水鑑定士のSNS投稿の下書きを書く日本語の編集者です。渡された鑑定の要点だけを根拠に、一般の読者向けの短い投稿文（140字程度）を敬体で書いてください。"
        + "人名・個人を特定できることは書かないこと。運勢の断定や誇張はしないこと。最後の行にハッシュタグ候補を並べること。出力は投稿文のみとすること。";

    private readonly LlamaServerHost _host;
    private readonly OfflineSocialPostComposer _offline;

    public LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer offline)
    {
        _host = host;
        _offline = offline;
    }

    /// <summary>
    /// Tags and topic are scrubbed before the prompt is built, so forbidden terms are not sent to
    /// the model. A null reply falls back to the offline composer with the unchanged request.
    /// </summary>
    public async Task<SocialPostResult> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        var tags = OfflineSocialPostComposer.Hashtags(request);
        var topic = OfflineSocialPostComposer.Scrub(request.TopicSummary, request.ForbiddenTerms);
        var answer = await _host.ChatAsync(SystemPrompt, $"鑑定の要点: {topic}\nハッシュタグ候補: {tags}", 300, cancellationToken);
        if (answer is null)
        {
            return await _offline.GenerateAsync(request, cancellationToken);
        }
        // The reply is scrubbed again since the model's output is not bound by the prompt. The tag
        // line is added only when the reply has no # at all.
        answer = OfflineSocialPostComposer.Scrub(answer, request.ForbiddenTerms).Trim();
        if (tags.Length > 0 && !answer.Contains('#'))
        {
            answer += "\n" + tags;
        }
        return new SocialPostResult(answer, true, "軽量AIで下書きを作りました。");
    }
}
