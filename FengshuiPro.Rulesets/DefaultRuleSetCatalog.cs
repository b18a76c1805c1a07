/*
 * Builds a fixed, ordered list of six rule-set descriptors, each pairing display text with a
 * CalculationProfile, and serves that list for listing and lookup by id. The constructor fills the
 * list first. Then, if a user store is given and returns a saved profile, it swaps that profile
 * into the user-defined entry. Both lookups read the list built once at construction, so a profile
 * saved later is seen only by a newly constructed catalog.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Rulesets;

/// <summary>八宅/玄空の既定ルールセット一覧（標準・旧正月境界版・流派の差し替え版・ユーザー定義）。ユーザー定義は保存済みの値で上書きして読む。</summary>
public sealed class DefaultRuleSetCatalog : IRuleSetCatalog
{
    private readonly List<RuleSetDescriptor> _ruleSets;

    /// <summary>
    /// The store is optional: when it is null, or when Load returns null, every entry keeps its
    /// built-in profile.
    /// </summary>
    public DefaultRuleSetCatalog(IUserRuleSetStore? userStore = null)
    {
        // GetAll returns the entries in this order. Each variant differs from the standard entry
        // on exactly one axis (year boundary, gender rule, plate mode or period boundary). The
        // user-defined entry starts as the standard combination and is the only one marked
        // editable.
        _ruleSets =
        [
            new(
                "FENGSHUI_STANDARD", "標準（八宅・立春境界）", "標準", false,
                "全軸を調査推奨の既定値にした標準プロファイル。本命卦の年境界＝立春（約2/4・太陽年）、男女別公式（男10−X/9−X・女5+X/6+X・5例外）、玄空飛星＝下卦盤、運境界＝立春。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_STANDARD",
                    DisplayName: "標準（八宅・立春境界）",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GenderRule: GenderRule.ByGender,
                    XuankongPlate: XuankongPlateMode.XiaGua,
                    PeriodBoundary: PeriodBoundaryMode.Lichun)),
            new(
                "FENGSHUI_LUNAR", "旧正月境界版", "暦", false,
                "本命卦の年境界を旧暦正月（春節）に切り替えた版。Lillian Too 系・日本の一部で採用。立春版と1〜2月生まれで本命卦が変わりうるため流派により異なります。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_LUNAR",
                    DisplayName: "旧正月境界版",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GenderRule: GenderRule.ByGender,
                    XuankongPlate: XuankongPlateMode.XiaGua,
                    PeriodBoundary: PeriodBoundaryMode.Lichun)),
            new(
                "FENGSHUI_MALE_UNIFIED", "男公式統一（少数派）", "流派", false,
                "性別で本命卦を分けず、男公式を両性に適用する少数派の流儀。女性の本命卦が標準版と変わる。比較・検証用。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_MALE_UNIFIED",
                    DisplayName: "男公式統一（少数派）",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GenderRule: GenderRule.MaleFormulaForBoth,
                    XuankongPlate: XuankongPlateMode.XiaGua,
                    PeriodBoundary: PeriodBoundaryMode.Lichun)),
            new(
                "FENGSHUI_PERIOD_GREGORIAN", "運境界＝暦年（簡便）", "暦", false,
                "玄空飛星の三元九運の切替を立春でなく1月1日（暦年）で行う簡便版。本命卦の軸は標準と同じ。運の境界付近（1〜2月入居）で運盤が変わるため流派により異なります。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_PERIOD_GREGORIAN",
                    DisplayName: "運境界＝暦年（簡便）",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GenderRule: GenderRule.ByGender,
                    XuankongPlate: XuankongPlateMode.XiaGua,
                    PeriodBoundary: PeriodBoundaryMode.Gregorian)),
            new(
                "FENGSHUI_XUANKONG_TIGUA", "玄空・替卦（兼向）重視", "流派", false,
                "玄空飛星で兼向（向きが二十四山の境界寄り）のとき替卦を用いる流儀を選ぶ版。本実装は下卦盤で代用し替卦は注記のみ（将来拡張）。本命卦の軸は標準と同じ。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_XUANKONG_TIGUA",
                    DisplayName: "玄空・替卦（兼向）重視",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GenderRule: GenderRule.ByGender,
                    XuankongPlate: XuankongPlateMode.TiGua,
                    PeriodBoundary: PeriodBoundaryMode.Lichun)),
            new(
                "FENGSHUI_USER_DEFINED", "ユーザー定義", "ユーザー定義", true,
                "各計算条件（年境界・男女規則・玄空作盤法・運境界）を自分で組み合わせる流派。「流派・マスタ」画面で編集して保存できます。既定は標準と同じ組合せ。",
                new CalculationProfile(
                    RuleSetId: "FENGSHUI_USER_DEFINED",
                    DisplayName: "ユーザー定義",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GenderRule: GenderRule.ByGender,
                    XuankongPlate: XuankongPlateMode.XiaGua,
                    PeriodBoundary: PeriodBoundaryMode.Lichun)),
        ];

        // Load is called once, here, and nothing reads the store again afterwards.
        var saved = userStore?.Load();
        if (saved is not null)
        {
            // FindIndex cannot return -1 here, because the list literal above always contains this
            // id.
            var index = _ruleSets.FindIndex(r => r.RuleSetId == "FENGSHUI_USER_DEFINED");
            // The record copy replaces only Profile, so the entry keeps its built-in id, name,
            // category, Editable flag and description, while the calculation axes come from the
            // saved profile.
            _ruleSets[index] = _ruleSets[index] with { Profile = saved };
        }
    }

    /// <summary>
    /// Returns the list in declaration order, with the user-defined entry last.
    /// </summary>
    public IReadOnlyList<RuleSetDescriptor> GetAll() => _ruleSets;

    /// <summary>
    /// A linear search using ordinal, case-sensitive string equality, where the first match wins.
    /// An unknown or null id throws, and the message lists every available id, for example
    /// 'FENGSHUI_STANDARD, FENGSHUI_LUNAR, ...'.
    /// </summary>
    public RuleSetDescriptor GetRequired(string ruleSetId) =>
        _ruleSets.FirstOrDefault(x => x.RuleSetId == ruleSetId)
        ?? throw new InvalidOperationException(
            $"指定された流派IDが見つかりません: '{ruleSetId}'。利用可能なID: {string.Join(", ", _ruleSets.Select(r => r.RuleSetId))}");
}
