using FengshuiPro.Core.Domain;

namespace FengshuiPro.Rulesets;

/// <summary>プレゼン用の説明子。計算条件の中核は <see cref="CalculationProfile"/> に集約（Core に計算条件・Rulesets に名称と説明）。</summary>
public sealed record RuleSetDescriptor(
    string RuleSetId,
    string DisplayName,
    string Category,
    bool Editable,
    string Description,
    CalculationProfile Profile);
