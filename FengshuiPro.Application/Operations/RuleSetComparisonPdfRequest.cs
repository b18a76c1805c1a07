/*
 * Immutable records carry a rule-set comparison report request, one row per rule set, and the
 * written report's outcome.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// Profile, trial flag and theme are optional, defaulting to null, false and null, so callers may
/// omit them.
/// </summary>
public sealed record RuleSetComparisonPdfRequest(
    string CustomerName,
    string BirthLine,
    IReadOnlyList<RuleSetComparisonPdfEntry> Entries,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record RuleSetComparisonPdfEntry(
    string RuleSetId,
    string DisplayName,
    string Category,
    string AxisDescription,
    string GuaLabel,
    string GroupLabel,
    int EffectiveYear,
    string BestDirection,
    string WorstDirection,
    string FourAuspicious,
    string DifferenceMemo);

public sealed record RuleSetComparisonPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
