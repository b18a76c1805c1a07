/*
 * Contract exporting a monthly focus report request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;


public interface IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// 月間集中レポート PDF を出力する。
    /// </summary>
    MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request);
}
