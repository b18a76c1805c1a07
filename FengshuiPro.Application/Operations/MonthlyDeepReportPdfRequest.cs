/*
 * Holds the data for monthly report rendering: a reading per month, a request that bundles the
 * customer, year, chart, details, narrative, output folder, profile and theme, and the result.
 */
using FengshuiPro.Core.Domain;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>月別詳細の 1 ヶ月分。</summary>
/// <param name="LibraryTitle">月別読み物の題。</param>
/// <param name="LibraryBody">月別読み物の本文。</param>
public sealed record MonthlyDeepDetail(int MonthIndex, string LibraryTitle, string LibraryBody);

/// <summary>月別詳細レポート PDF の作成要求。</summary>
public sealed record MonthlyDeepReportPdfRequest(
    string CustomerName,
    int FengshuiYear,
    FengshuiChart Chart,
    IReadOnlyList<MonthlyDeepDetail> Details,
    string GuaNarrative,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Gives the written file's path, its size in bytes, page count, creation time and a message.
/// </summary>
public sealed record MonthlyDeepReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
