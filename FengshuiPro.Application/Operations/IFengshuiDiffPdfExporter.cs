/*
 * Contract exporting a two-point comparison report request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// 2時点比較レポート PDF 出力契約。
/// </summary>
public interface IFengshuiDiffPdfExporter
{
    FengshuiDiffPdfResult Export(FengshuiDiffPdfRequest request);
}
