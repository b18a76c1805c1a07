/*
 * Contract producing a TXT or RTF text report result from a request.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// 結果文章化の TXT/RTF 出力契約。
/// </summary>
public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}
