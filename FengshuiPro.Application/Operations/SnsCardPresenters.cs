/*
 * Display-only records holding ready-formatted strings for the today-directions and gua-guide
 * cards; both use the same direction-line record for their lucky-direction lists.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 吉方位1行。表示用文字列のみを保持する。
/// </summary>
public sealed record SnsDirectionLine(
    string Direction,
    string StarName,
    string Domain);

/// <summary>
/// Avoided directions arrive as one text line, not a list.
/// </summary>
public sealed record SnsTodayDirectionsCard(
    DateOnly Date,
    string Branch,
    string Mark,
    string MarkNote,
    string GuaLabel,
    IReadOnlyList<SnsDirectionLine> UsableDirections,
    string AvoidLine);

public sealed record SnsGuaGuideCard(
    string GuaLabel,
    string GroupLabel,
    string ElementLabel,
    IReadOnlyList<SnsDirectionLine> Auspicious,
    string CautionLine);
