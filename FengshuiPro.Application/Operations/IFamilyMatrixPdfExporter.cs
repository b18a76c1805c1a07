/*
 * One-method contract turning a family matrix request into a PDF result.
 */
namespace FengshuiPro.Application.Operations;


/// <summary>
/// 家族マトリクス PDF の出力契約。
/// </summary>
public interface IFamilyMatrixPdfExporter
{
    FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request);
}
