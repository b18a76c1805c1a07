/*
 * Immutable positional record holding a year's display text fields plus an IsCurrent flag,
 * compared by value.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record AnnualFortuneRow(
    string Year,
    string CenterStar,
    string GrandDuke,
    string YearBreaker,
    string HighlightDirection,
    string HighlightStar,
    string Note,
    bool IsCurrent);
