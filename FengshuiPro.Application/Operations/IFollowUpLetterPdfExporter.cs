/*
 * Contract exporting a post-reading follow-up letter request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 鑑定後フォローアップ文 PDF 出力契約。
/// </summary>
public interface IFollowUpLetterPdfExporter
{
    FollowUpLetterPdfResult Export(FollowUpLetterPdfRequest request);
}

/// <summary>フォローレター「今月のお便り」PDF の出力要求。</summary>
public sealed record FollowUpLetterPdfRequest(
    string CustomerId,
    string CustomerName,
    string ThisYearLabel,
    string ThisYearDirections,
    string ThisMonthLabel,
    string ThisMonthDirections,
    IReadOnlyList<FollowUpEvent> UpcomingEvents,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>フォローレター PDF の出力結果。</summary>
public sealed record FollowUpLetterPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
