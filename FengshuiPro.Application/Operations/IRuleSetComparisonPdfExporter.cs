/*
 * Contract exporting a rule set comparison request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// ルールセット比較レポート PDF の出力契約。
/// </summary>
public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}
