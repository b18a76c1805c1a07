namespace FortuneKit.Application.Operations;

/// <summary>鑑定士プロフィール（帳票のブランド表記・免責文）。</summary>
public sealed record PractitionerProfile(
    string Brand,
    string PractitionerName,
    string Contact,
    string AccentColor,
    string Monogram,
    string Disclaimer);

/// <summary>帳票に載せる命盤の 1 行（グループ・項目・値・注記）。</summary>
public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);
