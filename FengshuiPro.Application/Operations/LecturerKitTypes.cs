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

/// <summary>講師キットの 4 択クイズの選択肢。</summary>
public sealed record LecturerKitQuizChoiceDto(string Label, string Text, bool IsCorrect);

/// <summary>講師キットの 4 択クイズ 1 問。</summary>
public sealed record LecturerKitQuizDto(
    string No,
    string Question,
    IReadOnlyList<LecturerKitQuizChoiceDto> Choices,
    string Answer,
    string Explanation);

/// <summary>講師キット PDF の出力要求。</summary>
public sealed record LecturerKitPdfRequest(
    string MaterialLabel,
    DateOnly Birth,
    FortuneKit.Domain.Gender Gender,
    LecturerKitLevel Level,
    int ExampleYear,
    IReadOnlyList<LecturerKitFieldDto> Fields,
    IReadOnlyList<LecturerKitHintDto> HintSteps,
    IReadOnlyList<LecturerKitQuizDto> Quiz,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>講師キット PDF の出力結果。</summary>
public sealed record LecturerKitPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int MaskedCount,
    DateTimeOffset CreatedAt,
    string Message);
