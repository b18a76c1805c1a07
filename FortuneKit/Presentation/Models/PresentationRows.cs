/*
 * Display models for the presentation layer: three positional records for history rows, rule-set
 * choices and PDF theme choices, plus a chat bubble set only at creation.
 */
namespace FortuneKit.Presentation.Models;

/// <summary>鑑定履歴の1行。</summary>
public sealed record ReadingHistoryRow(string CreatedAt, string Theme, string RuleSet);

/// <summary>流派の選択肢。</summary>
public sealed record RuleSetViewItem(string RuleSetId, string DisplayName, string Description, bool Editable);

/// <summary>PDF意匠の選択肢（ID・表示名）。</summary>
public sealed record ReportDesignThemeInfo(string Id, string DisplayName);

/// <summary>AIアシスタントの吹き出し。</summary>
public sealed class ChatBubble
{
    public bool IsUser { get; init; }

    public bool IsWelcome { get; init; }

    /// <summary>
    /// Defaults to empty, so a bubble created without text never holds null.
    /// </summary>
    public string Text { get; init; } = "";
}
