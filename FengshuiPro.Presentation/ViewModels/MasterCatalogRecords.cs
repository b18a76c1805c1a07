namespace FengshuiPro.Presentation.ViewModels;

/// <summary>用語とその値の組。</summary>
public sealed record GlossaryEntry(string Label, string Value);

/// <summary>マスター定義の一行（グループ・項目名・値・備考）。</summary>
public sealed record MasterRow(string Group, string Label, string Value, string Note);
