/*
 * One-method contract turning a calendar table request into a PDF result.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// カレンダー表のPDF出力契約。
/// </summary>
public interface IFengshuiCalendarPdfExporter
{
    FengshuiCalendarPdfResult Export(FengshuiCalendarPdfRequest request);
}
