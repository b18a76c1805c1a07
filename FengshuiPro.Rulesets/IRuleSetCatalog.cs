/*
 * Declares two contracts: a catalog that lists rule sets and resolves one by id, and a store that
 * loads and saves the user-defined profile.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Rulesets;

/// <summary>流派（ルールセット）の読み取り口。組み込みプリセットを読む。</summary>
public interface IRuleSetCatalog
{
    IReadOnlyList<RuleSetDescriptor> GetAll();
    RuleSetDescriptor GetRequired(string ruleSetId);
}

/// <summary>ユーザー定義流派の保存・読込の口（JSON実装は JsonUserRuleSetStore）。</summary>
public interface IUserRuleSetStore
{
    CalculationProfile? Load();
    void Save(CalculationProfile profile);
}
