/*
 * Holds the outcome of comparing two named people's charts: their relations, scored themes, notes,
 * summary, and shared direction data.
 */
namespace FengshuiPro.Core.Domain;

public sealed record FengshuiCompatibilityResult(
    string NameA,
    string NameB,
    IReadOnlyList<CompatibilityRelation> Relations,
    IReadOnlyList<CompatibilityScoreRow> Themes,
    string ComplementNote,
    string ClashNote,
    string Summary,
    PeiGuaMatch PeiGua,
    SharedDirections SharedDirections);
