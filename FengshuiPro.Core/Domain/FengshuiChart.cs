/*
 * Immutable record bundling one reading's inputs, settings and computed charts; RuleSetId is
 * always read from the calculation profile.
 */
using FengshuiPro.Core.Calculation;

namespace FengshuiPro.Core.Domain;

public sealed record FengshuiChart(
    BirthProfile Input,
    CalculationProfile Profile,
    BenmingGua Gua,
    BaZhaiChart BaZhai,
    XuankongChart? Xuankong,
    int BaseYear,
    IReadOnlyList<AnnualRow> Annuals,
    IReadOnlyList<string> Warnings,
    string MasterVersion)
{
    public string RuleSetId => Profile.RuleSetId;
    /// <summary>
    /// Xuankong is nullable, so callers test this before reading it.
    /// </summary>
    public bool HasXuankong => Xuankong is not null;
}
