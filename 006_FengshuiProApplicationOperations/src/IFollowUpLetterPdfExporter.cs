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
