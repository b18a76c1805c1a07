using FengshuiPro.Core.Domain;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>家族の 1 メンバー (鑑定対象) の表示名と算出済みの風水チャート。</summary>
public sealed record FamilyMatrixMember(string DisplayName, FengshuiChart Chart);

/// <summary>
/// 家族相性マトリクス PDF の入力。
/// </summary>
public sealed record FamilyMatrixPdfRequest(
    string FamilyName,
    IReadOnlyList<FamilyMatrixMember> Members,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>家族相性マトリクス PDF の結果。</summary>
public sealed record FamilyMatrixPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int PairCount,
    DateTimeOffset CreatedAt,
    string Message);
