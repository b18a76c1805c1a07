/*
 * Builds an email body by choosing headed sections from a full reading and also maps free-text
 * input to one of a fixed set of categories. Build resolves a category, splits the reading into
 * non-empty sections, then takes sections whose headings hold the category's keywords before
 * filling from the remaining sections in document order. A running total is kept below an upper
 * bound derived from the target length. Chosen sections are always emitted in their original
 * order, whatever order they were picked in.
 */
namespace FengshuiPro.Presentation.ViewModels;

using FengshuiPro.Application.Readings;

/// <summary>
/// 鑑定全文から見出し単位のセクションを選んで結合し、メール本文を組み立てるビルダー。
///
/// [重い責務]
/// - 鑑定テキストを `ReadingTextSections.Split` で見出し単位のセクションに分割する
/// - カテゴリごとの重点キーワードに合致するセクションから順に、目標字数に届くまで連結する
/// - 目標字数の下限85% 〜 上限115% を目安とし、上限を超えるセクションは取り込まない
///
/// 本文が空のセクションは対象外とする。
/// </summary>
public static class MailDraftBuilder
{
    /// <summary>各カテゴリの重点キーワードの後ろに続けるコア見出しキーワード（総論・方位吉凶・年運予測・免責）。</summary>
    private static readonly string[] CoreFillerKeywords =
    [
        "本命卦の総論",
        "東西四命と方位の基本",
        "四吉方の活かし方",
        "四凶方への備え",
        "年運（流年）",
        "鑑定にあたって",
    ];

    /// <summary>
    /// 各カテゴリは<strong>このプリセット固有の重点キーワード</strong>の直後に
    /// コア見出し（総論・方位の基本・年運予測・免責など）を置く。
    /// ビルダーは「現在の累計 + 未使用セクション長 ≤ 上限」を守って貪欲に取り込む。
    /// </summary>
    public static readonly IReadOnlyList<CategoryOption> Categories =
    [
        new CategoryOption(
            Id: "general",
            Label: "総合",
            ReadingTheme: "総合鑑定",
            PriorityKeywords: Prepend(
                ["本命卦の総論", "テーマ別の深掘り（総合"],
                CoreFillerKeywords)),
        new CategoryOption(
            Id: "love",
            Label: "恋愛・結婚",
            ReadingTheme: "恋愛",
            PriorityKeywords: Prepend(
                [
                    "テーマ別の深掘り（恋愛",
                    "四吉方の活かし方",
                ],
                CoreFillerKeywords)),
        new CategoryOption(
            Id: "work",
            Label: "仕事・転職",
            ReadingTheme: "仕事",
            PriorityKeywords: Prepend(
                [
                    "テーマ別の深掘り（仕事",
                    "年運（流年）",
                ],
                CoreFillerKeywords)),
        new CategoryOption(
            Id: "money",
            Label: "金運",
            ReadingTheme: "金運",
            PriorityKeywords: Prepend(
                [
                    "テーマ別の深掘り（金運",
                    "四吉方の活かし方",
                ],
                CoreFillerKeywords)),
        new CategoryOption(
            Id: "health",
            Label: "健康",
            ReadingTheme: "健康",
            PriorityKeywords: Prepend(
                [
                    "テーマ別の深掘り（健康",
                    "四凶方への備え",
                ],
                CoreFillerKeywords)),
        new CategoryOption(
            Id: "home",
            Label: "住まい・家庭",
            ReadingTheme: "家庭",
            PriorityKeywords: Prepend(
                [
                    "テーマ別の深掘り（家庭",
                    "住まいと方位",
                    "四凶方への備え",
                ],
                CoreFillerKeywords)),
    ];

    /// <summary>カテゴリ定義。重点キーワードは見出しに部分一致で適用される。</summary>
    public sealed record CategoryOption(
        string Id,
        string Label,
        string ReadingTheme,
        IReadOnlyList<string> PriorityKeywords);

    /// <summary>メール本文ビルドの結果。字数がどこに着地したかを記録する。</summary>
    public sealed record MailDraftResult(
        string Text,
        int CharCount,
        int TargetChars,
        int LowerBound,
        int UpperBound,
        IReadOnlyList<string> UsedHeadings);

    /// <summary>指定カテゴリの重点キーワードを先頭に、コア見出しを後ろに並べる。</summary>
    private static string[] Prepend(string[] head, string[] tail)
    {
        // Duplicates are kept: "general" lists its summary keyword twice, which is harmless
        // because Build skips sections already taken.
        return [.. head, .. tail];
    }

    /// <summary>
    /// カテゴリIDからオプションを解決する。
    /// 未知のIDは「総合」にフォールバックする。
    /// </summary>
    public static CategoryOption ResolveCategory(string? categoryId)
    {
        // Matching is exact and case-sensitive, and a null or unknown ID yields the first entry,
        // "general".
        return Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories[0];
    }

    /// <summary>
    /// ユーザー入力のフリーテキストからカテゴリを正規化する。
    /// 内部IDならそのまま、ラベル・テーマ名の部分一致、最後に「総合」にフォールバック。
    /// </summary>
    public static CategoryOption ResolveCategoryFromLoose(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Categories[0];
        }

        var trimmed = text.Trim();

        // ID matching ignores case, so "Love" resolves to the love category.
        var byId = Categories.FirstOrDefault(c =>
            c.Id.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (byId is not null)
        {
            return byId;
        }

        // Containment is checked both ways and the first category in list order wins; for example
        // "恋愛運" contains the theme "恋愛" and resolves to love.
        var byLabel = Categories.FirstOrDefault(c =>
            c.Label.Contains(trimmed, StringComparison.Ordinal)
            || trimmed.Contains(c.Label, StringComparison.Ordinal)
            || c.ReadingTheme.Contains(trimmed, StringComparison.Ordinal)
            || trimmed.Contains(c.ReadingTheme, StringComparison.Ordinal));
        if (byLabel is not null)
        {
            return byLabel;
        }

        // 「結婚」→「恋愛」、「転職」→「仕事」、「住まい」→「家庭」 のように
        // 隣接語を対応するカテゴリに寄せ、それ以外は「総合」にする
        return trimmed switch
        {
            "結婚" => Categories.First(c => c.Id == "love"),
            "転職" => Categories.First(c => c.Id == "work"),
            "住まい" or "家" => Categories.First(c => c.Id == "home"),
            _ => Categories[0],
        };
    }

    /// <summary>
    /// 鑑定全文から目標字数（±15%）を目安にメール文を組み立てる。
    /// </summary>
    /// <param name="readingText">鑑定全文</param>
    /// <param name="categoryId">メールのテーマID（<see cref="Categories"/> のいずれか）</param>
    /// <param name="targetChars">目標字数</param>
    public static MailDraftResult Build(string readingText, string? categoryId, int targetChars)
    {
        // An unknown ID falls back to the first category, so Build never fails on the category
        // argument.
        var category = ResolveCategory(categoryId);

        // 本文ありのセクションのみ採用する
        var sections = ReadingTextSections.Split(readingText)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body))
            .ToList();

        // For a target of 1000, lowerBound is 850 and upperBound is 1150; a target of zero makes
        // both zero.
        var lowerBound = (int)Math.Floor(targetChars * 0.85);
        var upperBound = (int)Math.Ceiling(targetChars * 1.15);

        var usedIndex = new HashSet<int>();
        var total = 0;

        // ① 重点キーワードに合致するセクションを順に取り込む（下限に達するか打ち切りまで）
        foreach (var keyword in category.PriorityKeywords)
        {
            // The check runs once per keyword, so one keyword can still add several matching
            // sections past the lower bound, though never past the upper bound.
            if (total >= lowerBound)
            {
                break;
            }

            for (var i = 0; i < sections.Count; i++)
            {
                if (usedIndex.Contains(i))
                {
                    continue;
                }

                // This is a substring match on the heading, so a prefix keyword such as
                // "テーマ別の深掘り（恋愛" matches any heading that contains it.
                if (sections[i].Heading.Contains(keyword, StringComparison.Ordinal))
                {
                    // A section that would exceed the upper bound is skipped whole rather than
                    // truncated, and a later, shorter section may still fit.
                    AddIfFits(i);
                }
            }
        }

        // ② 不足分は残りのセクションを順に。上限を超えないところまで
        if (total < lowerBound)
        {
            // Filling stops as soon as the lower bound is reached, and sections that do not fit
            // are passed over, not cut.
            for (var i = 0; i < sections.Count && total < lowerBound; i++)
            {
                AddIfFits(i);
            }
        }

        // 万一（極めて短い readingText 等）でも空にならないよう、最短のセクションを1件は必ず採用する
        if (usedIndex.Count == 0 && sections.Count > 0)
        {
            // This ignores the upper bound, so with a zero target the result is the single
            // shortest section, even though it exceeds upperBound; on ties MinBy keeps the
            // earliest index.
            var shortest = Enumerable.Range(0, sections.Count)
                .MinBy(i => SectionLength(sections[i]));
            usedIndex.Add(shortest);
        }

        // Filtering by index restores document order, so priority only decides which sections are
        // chosen, not where they appear.
        var ordered = sections.Where((_, i) => usedIndex.Contains(i)).ToList();
        // The running total includes the blank-line separators, so CharCount equals total.
        var text = string.Join("\n\n", ordered.Select(s => s.Heading + "\n" + s.Body));

        return new MailDraftResult(
            Text: text,
            CharCount: text.Length,
            TargetChars: targetChars,
            LowerBound: lowerBound,
            UpperBound: upperBound,
            UsedHeadings: ordered.Select(s => s.Heading).ToList());

        // The local function reads and updates the enclosing total and usedIndex, so every
        // selection step shares one budget.
        void AddIfFits(int i)
        {
            if (usedIndex.Contains(i))
            {
                return;
            }

            // Every section after the first also brings its "\n\n" separator.
            var add = SectionLength(sections[i]) + (usedIndex.Count > 0 ? 2 : 0);
            // A section fits when the total plus its length and separator is at most upperBound:
            // with 1000 used of an upper bound of 1150, a 148-character section fits but a
            // 149-character one does not.
            if (total + add > upperBound)
            {
                return;
            }

            usedIndex.Add(i);
            total += add;
        }
    }

    /// <summary>セクションの実質字数（見出し＋改行＋本文）。</summary>
    private static int SectionLength((string Heading, string Body) section)
    {
        // The extra 1 is the newline placed between heading and body when the text is assembled.
        return section.Heading.Length + 1 + section.Body.Length;
    }
}
