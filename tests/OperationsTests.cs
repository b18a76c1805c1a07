/*
 * Checks the application operations built on one ExecuteReadingUseCase and a shared
 * FengshuiCalculationEngine. These cover chart computation and rule-set lookup, and the JSON
 * stores for report layouts, mail templates and cockpit notes. They also cover the builders for
 * calendars, day selection, date-range differences, follow-up events, rule-set comparison and
 * batch target selection. Each store test is given a path inside its own GUID-named folder under
 * the system temp directory, so every store starts with no file.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Domain;

namespace FengshuiPro.Tests;

public class OperationsTests
{
    private static readonly ExecuteReadingUseCase Reading =
        new(new FengshuiCalculationEngine(), new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());

    /// <summary>
    /// One fixed male birth profile with a selectable rule set id; under FENGSHUI_STANDARD it is
    /// expected to give kua number 6.
    /// </summary>
    private static ReadingRequest Request(string ruleSetId = "FENGSHUI_STANDARD") =>
        new("山田 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male, ruleSetId, "総合鑑定");

    /// <summary>
    /// A new GUID per call gives each store a path of its own; the folder itself is not created
    /// here.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "fsp-ops-" + Guid.NewGuid().ToString("N"), "s.json");

    [Fact]
    public void ReadingComputesChartAndText()
    {
        var result = Reading.Execute(Request());
        Assert.Equal((6, "FENGSHUI_STANDARD", "山田 太郎"), (result.Chart.Gua.KuaNumber, result.Chart.RuleSetId, result.Chart.Input.DisplayName));
        Assert.False(string.IsNullOrWhiteSpace(result.ReadingText));
    }

    [Fact]
    public void UnknownRuleSetIsRejected() =>
        Assert.Contains("NO_SUCH", Assert.Throws<InvalidOperationException>(() => Reading.ComputeChart(Request("NO_SUCH"))).Message);

    [Fact]
    public void ReportLayoutRoundTrips()
    {
        var store = new JsonReportLayoutStore(TempFile());
        // With no file yet, the layout store loads null rather than an empty layout.
        Assert.Null(store.Load());
        store.Save(new ReportLayoutSettings([new("summary", true)], [new("curve", false)], "独自章", "本文"));
        var loaded = store.Load();
        // The lifetime chapter was saved disabled, so reading back false shows the Enabled flag
        // survives along with the custom chapter title and body.
        Assert.Equal(("summary", false, "独自章", "本文"), (loaded.StandardChapters[0].Key, loaded.LifetimeChapters[0].Enabled, loaded.CustomChapterTitle, loaded.CustomChapterBody));
    }

    [Fact]
    public void MailTemplatesRoundTripAndDefault()
    {
        var store = new JsonMailTemplateStore(TempFile());
        // Unlike the layout store, the template store returns MailTemplateSet.Default when it has
        // no file.
        Assert.Equal(MailTemplateSet.Default, store.Load());
        store.Save(new MailTemplateSet("挨拶", "結び", "注意"));
        Assert.Equal(new MailTemplateSet("挨拶", "結び", "注意"), store.Load());
    }

    private static readonly FengshuiCalculationEngine Engine = new();

    [Fact]
    public void CalendarYearHasTwelveSetsuMonthsAndAnnualBoard()
    {
        var year = FengshuiCalendarBuilder.BuildYear(Reading.ComputeChart(Request()), Engine, 2026);
        // The months run 1 to 12 in order, and the second month starts after the first.
        Assert.Equal((2026, 12, 1, 12), (year.Annual.Year, year.Months.Count, year.Months[0].MonthIndex, year.Months[11].MonthIndex));
        Assert.True(year.Months[0].Start < year.Months[1].Start);
    }

    [Fact]
    public void TakujitsuClampsDaysAndKeepsOnlyGoodDaysAwayFromBadDirections()
    {
        var chart = Reading.ComputeChart(Request());
        // 400 days is more than MaxDays, so the day count has to be clamped for the range check
        // below to hold.
        var result = FengshuiTakujitsuBuilder.Build(chart, Engine, FengshuiTakujitsuPurpose.Move, new DateOnly(2026, 3, 1), 400);
        // Every kept candidate carries one of the two good marks.
        Assert.All(result.Candidates, d => Assert.Contains(d.Mark, new[] { "◎", "○" }));
        // Candidates plus avoided days never exceed MaxDays, which shows the 400-day request was
        // clamped.
        Assert.InRange(result.Candidates.Count + result.AvoidDayCount, 1, FengshuiTakujitsuBuilder.MaxDays);
        // Requests below the minimum are raised to 7 days.
        Assert.Equal(7, FengshuiTakujitsuBuilder.ClampDays(3));
        // 2000-01-01 は戊午の日、1949-10-01 は甲子の日
        Assert.Equal(("午", "子"), (FengshuiDayMarks.Evaluate(chart, new DateOnly(2000, 1, 1)).Branch, FengshuiDayMarks.Evaluate(chart, new DateOnly(1949, 10, 1)).Branch));
    }

    [Fact]
    public void DiffAndFollowUpFindTheLichunYearChangeAndBirthday()
    {
        var chart = Reading.ComputeChart(Request());
        // The range from 1 January to 1 March 2026 crosses 立春 in early February, so a
        // year-category entry dated in February is expected.
        var diff = FengshuiDiffBuilder.Build(chart, Engine, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 1), true);
        Assert.Contains(diff.SinceLast, e => e.Category == FengshuiDiffBuilder.CategoryYear && e.Date.Month == 2);
        // With a 10 March birthday, a reference date of 20 January and a last argument of 2, the
        // expected events are the year change and then the birthday, in that order.
        var events = FengshuiFollowUpDetector.Detect(Engine, "c1", "山田", new DateOnly(1985, 3, 10), null, Gender.Male, new DateOnly(2026, 1, 20), 2);
        Assert.Equal([FollowUpKinds.Year, FollowUpKinds.Birthday], events.Select(e => e.Kind));
        // A 29 February birthday falls on 28 February in a non-leap year, so from 1 March 2026 the
        // next one is 28 February 2027.
        Assert.Equal(new DateOnly(2027, 2, 28), FengshuiFollowUpDetector.NextBirthday(new DateOnly(2000, 2, 29), new DateOnly(2026, 3, 1)));
    }

    [Fact]
    public void RuleSetComparisonListsEveryRuleSetThatCharts()
    {
        var catalog = new DefaultRuleSetCatalog();
        // When every chart call succeeds, the rows keep the catalog's order and include every rule
        // set.
        var rows = RuleSetComparisonBuilder.Build(catalog, id => Reading.ComputeChart(Request(id)));
        Assert.Equal(catalog.GetAll().Select(d => d.RuleSetId), rows.Select(r => r.RuleSetId));
        // When every chart call throws, no row is produced and the exception does not escape.
        Assert.Empty(RuleSetComparisonBuilder.Build(catalog, _ => throw new ArgumentException()));
    }

    [Fact]
    public void BatchPlannerSkipsMissingBirthDatesAndFiltersIds()
    {
        // Customer 2 has a default birth date and an empty name; customer 3 is not in the id
        // filter.
        var result = PremiumBatchPlanner.SelectTargets(
            [("1", "甲", new DateOnly(1980, 1, 1), null, Gender.Male), ("2", "", default, null, Gender.Female), ("3", "丙", new DateOnly(1990, 1, 1), null, Gender.Female)],
            ["1", "2"]);
        // Only customer 1 becomes a target; the skipped entry is listed as "2", its id, because
        // its name is empty.
        Assert.Equal(("1", "2"), (result.Targets.Single().CustomerId, result.SkippedNames.Single()));
    }

    [Fact]
    public void CockpitNotesAppendUpdateDelete()
    {
        var store = new JsonCockpitNoteStore(TempFile());
        store.Append("c1", new CockpitNoteEntry(DateTimeOffset.Now, "総合", 5, "メモ"));
        // The entry is read back first, so Update and Delete use the EntryId as stored.
        var saved = store.Load("c1").Single();
        store.Update("c1", saved with { Text = "改" });
        Assert.Equal("改", store.Load("c1").Single().Text);
        // Updating under a customer id that has no such entry throws instead of adding one.
        Assert.Throws<InvalidOperationException>(() => store.Update("c2", saved));
        store.Delete("c1", saved.EntryId);
        Assert.Empty(store.Load("c1"));
    }
}
