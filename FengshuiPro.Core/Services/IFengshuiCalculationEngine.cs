/*
 * Defines the calculation contract. Calculate builds a chart from birth and calculation settings,
 * and the other methods derive the gua, plate and period, yearly and monthly rows, and two-chart
 * comparisons.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Core.Services;

/// <summary>
/// 九宮飛星風水計算エンジン。
/// </summary>
public interface IFengshuiCalculationEngine
{
    FengshuiChart Calculate(BirthProfile profile, CalculationProfile calc, int? baseYear = null, XuankongInput? house = null);
    BenmingGua ComputeBenmingGua(BirthProfile profile, CalculationProfile calc);
    XuankongChart BuildXuankong(int period, double facingDegrees, CalculationProfile calc);
    int PeriodForYear(int year);
    IReadOnlyList<AnnualRow> BuildAnnualRange(FengshuiChart chart, int startYear, int years);
    IReadOnlyList<MonthlyRow> BuildMonthlyFortunes(FengshuiChart chart, int year);
    FengshuiCompatibilityResult Analyze(FengshuiChart a, FengshuiChart b);
}
