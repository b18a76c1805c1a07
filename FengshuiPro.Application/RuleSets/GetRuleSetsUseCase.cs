/*
 * Lists the rule-set catalog for the rule-set screens, in catalog order.
 */
using FengshuiPro.Rulesets;

namespace FengshuiPro.Application.RuleSets;

/// <summary>流派一覧を返す。</summary>
public sealed class GetRuleSetsUseCase(IRuleSetCatalog catalog)
{
    public IReadOnlyList<RuleSetDescriptor> Execute() => catalog.GetAll();
}
