/*
 * Contract exporting a preparation sheet request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 事前準備シート PDF の出力契約。
/// </summary>
public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}
