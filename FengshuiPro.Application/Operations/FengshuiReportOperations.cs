namespace FengshuiPro.Application.Operations;

/// <summary><c>fengshui techo</c> の入力 1 件を表す。</summary>
public sealed record FengshuiTechoPdfRequest(
    string CustomerName,
    int Year,
    FengshuiPro.Core.Domain.FengshuiChart Chart,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    // 設計（配色テーマ） id。null の既定テーマ。
    string? DesignThemeId = null);

/// <summary>単発 PDF（吉方位鑑定書）の書き出し結果。</summary>
public sealed record FengshuiTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary><c>fengshui diff</c> の入力 1 件。</summary>
public sealed record FengshuiDiffPdfRequest(
    string CustomerName,
    FengshuiPro.Core.Domain.FengshuiChart Chart,
    DateOnly FromDate,
    DateOnly ToDate,
    bool HasPriorReading,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>単発 PDF（択日）の書き出し結果。</summary>
public sealed record FengshuiTakujitsuPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CandidateCount,
    DateTimeOffset CreatedAt,
    string Message);
