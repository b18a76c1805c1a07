/*
 * Contract exporting a lecturer kit request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 講師キット PDF の出力契約。
/// </summary>
public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}
