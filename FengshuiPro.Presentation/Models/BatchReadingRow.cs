namespace FengshuiPro.Presentation.Models;

/// <summary>一括計算の結果表 1 行。</summary>
public sealed record BatchReadingRow(
    string DisplayName,
    string Kua,
    string Group,
    string BestDirection,
    string Error);
