/*
 * Immutable row of six text fields comparing one named rule set's best and worst directions.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record RuleSetComparisonRow(
    string DisplayName,
    string Kua,
    string Group,
    string BestDirection,
    string WorstDirection,
    string DifferenceMemo);
