/*
 * Immutable positional record holding a month's display text fields plus an IsCurrent flag.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record MonthlyFortuneRow(
    string Month,
    string CenterStar,
    string CautionDirection,
    string Note,
    bool IsCurrent);
