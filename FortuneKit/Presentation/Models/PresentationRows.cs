namespace FortuneKit.Presentation.Models;

/// <summary>顧客一覧の1行。</summary>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastTheme);

/// <summary>通知（誕生日など）の1行。</summary>
public sealed record CustomerAlert(string DisplayName, string When, string Note);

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

    public string Text { get; init; } = "";
}
