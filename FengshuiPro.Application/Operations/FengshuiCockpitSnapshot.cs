/*
 * Gathers what the dashboard shows for one date. The setsu year and month derived from asOf select
 * the annual board, the monthly board and the period. The day mark is evaluated from the raw date
 * alone.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 表示対象日に対する年盤・月盤・三元九運・日の印をまとめたものです。
/// </summary>
public sealed record FengshuiCockpitSnapshot(
    DateOnly AsOf,
    int FengshuiYear,
    int MonthIndex,
    AnnualBoardInfo Annual,
    MonthBoardInfo Month,
    int Period,
    FengshuiDayMarks.DayMark Today);

public static class FengshuiCockpitSnapshotBuilder
{
    public static FengshuiCockpitSnapshot Build(FengshuiChart chart, IFengshuiCalculationEngine engine, DateOnly asOf)
    {
        var (year, month) = FengshuiSetsuCalendar.Of(asOf);
        var annual = FengshuiCalendarBuilder.BuildAnnual(chart, engine, year);
        var monthBoard = FengshuiCalendarBuilder.BuildMonth(chart, engine, year, month);
        var period = engine.PeriodForYear(year);
        return new FengshuiCockpitSnapshot(asOf, year, month, annual, monthBoard, period,
            FengshuiDayMarks.Evaluate(chart, asOf));
    }
}
