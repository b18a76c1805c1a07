namespace FengshuiPro.Application.Operations;

/// <summary>講師キット JSON の項目。</summary>
public sealed record LecturerKitFieldDto(
    string Label,
    string Answer,
    bool IsMasked);

/// <summary>講師キット JSON の公式ヒント。</summary>
public sealed record LecturerKitHintDto(
    string No,
    string Title,
    string Formula,
    string Explanation);
