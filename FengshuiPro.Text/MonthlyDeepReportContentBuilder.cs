/*
 * Supplies the text parts of the monthly deep report: one reading per setsu month, taken from the
 * star-and-gua library for the month's centre star, and a narrative about the customer's gua for
 * the year page. The months come from the same year calendar the PDF exporter builds.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Text.Library;

namespace FengshuiPro.Text;

/// <summary>月運深掘りレポートの文章部分（月別の読み物と本命卦の総論）。</summary>
public sealed record MonthlyDeepReportContent(IReadOnlyList<MonthlyDeepDetail> Details, string GuaNarrative);

public static class MonthlyDeepReportContentBuilder
{
    /// <summary>
    /// 節月ごとに、月の中宮の星×本命卦の読み物を引く（無い月は詳細なし）。総論は本命卦・人物像・東西四命をつなぐ。
    /// </summary>
    public static MonthlyDeepReportContent Build(FengshuiChart chart, IFengshuiCalculationEngine engine, int year)
    {
        var details = FengshuiCalendarBuilder.BuildYear(chart, engine, year).Months
            .Select(m => AnnualStarGuaLibrary.Find(chart.Gua.Trigram, m.CenterStar) is { } e
                ? new MonthlyDeepDetail(m.MonthIndex, $"{m.Branch}月の中宮 {ReadingMaster.NineStarName(m.CenterStar)}と本命卦", e.Body)
                : null)
            .OfType<MonthlyDeepDetail>()
            .ToList();
        var narrative = ReadingMaster.GuaSummary(chart.Gua) + "。" +
            ReadingMaster.TrigramPersonality(chart.Gua.Trigram) + "。" +
            ReadingMaster.GroupMeaning(chart.Gua.Group) + "。";
        return new MonthlyDeepReportContent(details, narrative);
    }
}
