/*
 * Records that hold a reading at two dates and the dated change events between them.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// The view-model of the 差し替え page: the state at two dates, what changed
/// since the earlier one and what is about to change.
/// </summary>
public sealed record FengshuiDiffData(
    DateOnly FromDate,
    DateOnly ToDate,
    bool HasPriorReading,
    string FromStateLine,
    string ToStateLine,
    bool HasXuankong,
    string XuankongLine,
    IReadOnlyList<FengshuiChangeEvent> SinceLast,
    IReadOnlyList<FengshuiChangeEvent> Upcoming);

/// <summary>
/// One dated entry, used for both the past list and the upcoming list.
/// </summary>
public sealed record FengshuiChangeEvent(
    DateOnly Date,
    string Category,
    string Title,
    string Detail);
