namespace FengshuiPro.Presentation.ViewModels;

/// <summary>ライブ鑑定の見出し付きの節。</summary>
public sealed record CockpitReadingSection(string Heading, string Text);

/// <summary>鑑定メモ履歴の1行。DisplayText は一覧に出す文。</summary>
public sealed record CockpitNoteListItem(
    string EntryId,
    DateTimeOffset SavedAt,
    string Theme,
    int ElapsedSeconds,
    string Text,
    string DisplayText);
