/*
 * Contract exporting a candidate-date comparison request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// 候補日比較 PDF 出力契約。
/// </summary>
public interface IFengshuiTakujitsuPdfExporter
{
    FengshuiTakujitsuPdfResult Export(FengshuiTakujitsuPdfRequest request);
}
