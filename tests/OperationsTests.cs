using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Domain;

namespace FengshuiPro.Tests;

public class OperationsTests
{
    private static readonly ExecuteReadingUseCase Reading =
        new(new FengshuiCalculationEngine(), new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());

    private static ReadingRequest Request(string ruleSetId = "FENGSHUI_STANDARD") =>
        new("山田 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male, ruleSetId, "総合鑑定");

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
        Assert.Null(store.Load());
        store.Save(new ReportLayoutSettings([new("summary", true)], [new("curve", false)], "独自章", "本文"));
        var loaded = store.Load();
        Assert.Equal(("summary", false, "独自章", "本文"), (loaded.StandardChapters[0].Key, loaded.LifetimeChapters[0].Enabled, loaded.CustomChapterTitle, loaded.CustomChapterBody));
    }

    [Fact]
    public void MailTemplatesRoundTripAndDefault()
    {
        var store = new JsonMailTemplateStore(TempFile());
        Assert.Equal(MailTemplateSet.Default, store.Load());
        store.Save(new MailTemplateSet("挨拶", "結び", "注意"));
        Assert.Equal(new MailTemplateSet("挨拶", "結び", "注意"), store.Load());
    }
}
