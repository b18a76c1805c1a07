/*
 * Pairs each rule-school option with a Japanese label, so that views can list the labels, show the
 * label for a stored value and turn a chosen label back into its value. The first entry of every
 * axis acts as the fallback.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Presentation.Models;

/// <summary>
/// 派別ルール軸の日本語ラベルと列挙値の対応。
/// ラベルは経緯の説明込みで、専門家が派閥を理解した上で選べる構成にしている。
/// </summary>
public static class RuleSetAxisLabels
{
    public static readonly (string Label, YearBoundaryMode Value)[] YearBoundary =
    [
        ("立春で本命卦の年を切替（標準・四柱推命と暦整合）", YearBoundaryMode.Lichun),
        ("旧暦正月（春節）で切替（Lillian Too 系・日本の一部）", YearBoundaryMode.LunarNewYear),
    ];

    public static readonly (string Label, GenderRule Value)[] GenderRule =
    [
        ("男女別公式（標準・支配的）", FengshuiPro.Core.Domain.GenderRule.ByGender),
        ("男公式を両性に適用（少数派）", FengshuiPro.Core.Domain.GenderRule.MaleFormulaForBoth),
    ];

    public static readonly (string Label, XuankongPlateMode Value)[] XuankongPlate =
    [
        ("下卦盤（標準）", XuankongPlateMode.XiaGua),
        ("替卦（兼向）重視（将来拡張・注記のみ）", XuankongPlateMode.TiGua),
    ];

    public static readonly (string Label, PeriodBoundaryMode Value)[] PeriodBoundary =
    [
        ("立春で運（三元九運）を切替（標準）", PeriodBoundaryMode.Lichun),
        ("1月1日（暦年）で運を切替（簡便法）", PeriodBoundaryMode.Gregorian),
    ];

    public static IReadOnlyList<string> Labels<T>((string Label, T Value)[] axis) =>
        axis.Select(a => a.Label).ToArray();

    /// <summary>
    /// FirstOrDefault on a tuple array yields a tuple whose Label is null when nothing matches, so
    /// the ?? picks the first entry's label instead.
    /// </summary>
    public static string LabelOf<T>((string Label, T Value)[] axis, T value) =>
        axis.FirstOrDefault(a => a.Value!.Equals(value)).Label ?? axis[0].Label;

    public static T Parse<T>((string Label, T Value)[] axis, string label)
    {
        var found = axis.FirstOrDefault(a => a.Label == label);
        // A null Label means no match, so an unrecognised label returns the first value, such as
        // Lichun for YearBoundary.
        return found.Label is null ? axis[0].Value : found.Value;
    }
}
