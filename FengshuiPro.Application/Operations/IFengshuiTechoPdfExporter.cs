/*
 * Contract exporting a deluxe notebook request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// 高級手帳 PDF 出力契約。
/// </summary>
public interface IFengshuiTechoPdfExporter
{
    FengshuiTechoPdfResult Export(FengshuiTechoPdfRequest request);
}
