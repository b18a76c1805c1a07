/*
 * Records that carry the built year and month pages to whatever renders them.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// The view-model of the 手帳 (techo) pages: the annual board of the fengshui year and,
/// per month, the month board with its good days (日取り).
/// </summary>
public sealed record TechoData(
    int FengshuiYear,
    AnnualBoardInfo Annual,
    IReadOnlyList<TechoMonthPage> Months);

/// <summary>
/// Months with no ◎ or ○ day still get a page with an empty list.
/// </summary>
public sealed record TechoMonthPage(
    MonthBoardInfo Month,
    IReadOnlyList<TakujitsuDay> GoodDays);
