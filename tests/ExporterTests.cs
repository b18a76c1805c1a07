/*
 * End-to-end tests for the PDF exporters. Each test builds content from a chart of one fixed
 * client, born 1985-06-15 and male, exports into a temporary folder, and reads the file back for
 * its page count and extracted text. The engine and reading use case are static and shared across
 * tests; each instance gets its own output folder, which Dispose deletes.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Pdf;
using FengshuiPro.Presentation.ViewModels;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;

namespace FengshuiPro.Tests;

public sealed class ExporterTests : IDisposable
{
    private static readonly FengshuiCalculationEngine Engine = new();
    private static readonly ExecuteReadingUseCase Reading = new(Engine, new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());
    private static readonly DateOnly Birth = new(1985, 6, 15);
    private static readonly ReadingRequest Request = new("山田 太郎", Birth, new TimeOnly(10, 30), Gender.Male, "FENGSHUI_STANDARD", "総合鑑定");
    private readonly string _dir = Directory.CreateTempSubdirectory("fsp-exp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the page count and the extracted text of a written PDF, so tests can assert on both.
    /// </summary>
    private static (int Pages, string Text) Read(string path) => PdfTests.Read(path);

    [Fact]
    public void LecturerKit_MasksByLevelAndPrintsAnswers()
    {
        var chart = Reading.ComputeChart(Request);
        // Beginner masks only 1 cell; Intermediate masks 6 of the 8, and the exported kit must
        // come to 8 pages.
        Assert.Equal(1, LecturerKitContentBuilder.Build(chart, Engine, LecturerKitLevel.Beginner, 2026).MaskedCellCount);
        var sheet = LecturerKitContentBuilder.Build(chart, Engine, LecturerKitLevel.Intermediate, 2026);
        Assert.Equal((6, 8), (sheet.MaskedCellCount, sheet.TotalCellCount));
        var result = new LecturerKitPdfExporter().Export(sheet.ToPdfRequest("教材用命盤", chart, LecturerKitLevel.Intermediate, 2026, _dir, null, null));
        var (pages, text) = Read(result.OutputPath);
        Assert.Equal(8, pages);
        Assert.Contains("教材用命盤", text);
        Assert.Contains("6・乾", text); // 1985年・男性 → 10－4＝6
    }

    [Fact]
    public void MonthlyDeepReport_OnePagePerSetsuMonth()
    {
        var chart = Reading.ComputeChart(Request);
        var content = MonthlyDeepReportContentBuilder.Build(chart, Engine, 2026);
        // One detail per month, indexes 1 to 12; the 15-page PDF is three pages more than those
        // twelve month pages.
        Assert.Equal(Enumerable.Range(1, 12), content.Details.Select(d => d.MonthIndex));
        Assert.StartsWith("本命卦は6・乾", content.GuaNarrative);
        var result = new MonthlyDeepReportPdfExporter(Engine).Export(new MonthlyDeepReportPdfRequest(
            "山田 太郎", 2026, chart, content.Details, content.GuaNarrative, _dir));
        var (pages, text) = Read(result.OutputPath);
        Assert.Equal(15, pages);
        Assert.Contains("山田 太郎", text);
    }

    [Fact]
    public void MailReading_CarriesDraftAndTemplates()
    {
        // "仕事" is mapped to a category whose reading theme drives the reading; the draft is built
        // from that reading's text with the value 1600.
        var category = MailDraftBuilder.ResolveCategoryFromLoose("仕事");
        var draft = MailDraftBuilder.Build(Reading.Execute(Request with { Theme = category.ReadingTheme }).ReadingText, category.Id, 1600);
        var t = MailTemplateSet.Default;
        // Fill replaces the two template placeholders the way the caller is expected to before
        // export.
        string Fill(string s) => s.Replace("{customerName}", "山田 太郎").Replace("{category}", category.Label);
        var request = new MailReadingPdfRequest("山田 太郎", category.Label, 1600, draft.Text, Fill(t.Greeting), Fill(t.Closing), t.Disclaimer, _dir);
        var text = Read(new MailReadingPdfExporter().Export(request).OutputPath).Text;
        Assert.Contains("山田 太郎", text);
        Assert.Contains(category.Label, text);
        Assert.Contains("【本命卦の総論", text);
        // No empty "【】" heading may reach the PDF, and a draft body of only whitespace must throw
        // ArgumentException.
        Assert.DoesNotContain("【】", text);
        Assert.Throws<ArgumentException>(() => new MailReadingPdfExporter().Export(request with { DraftBody = " " }));
    }

    [Fact]
    public void FollowUpLetter_ListsDetectedEvents()
    {
        var today = new DateOnly(2026, 5, 1);
        var events = FengshuiFollowUpDetector.DetectAll(Engine, [("c1", "山田 太郎", Birth, null, Gender.Male)], today, 3);
        // Birthday on 15 June 2026 falls within the window starting 1 May; the letter then says
        // 41, which is 2026 − 1985.
        Assert.Contains(events, e => e.Kind == FollowUpKinds.Birthday && e.Date == new DateOnly(2026, 6, 15));
        var result = new FollowUpLetterPdfExporter().Export(new FollowUpLetterPdfRequest(
            "c1", "山田 太郎", "2026年", "太歳", "巳月", "生気＝西北", events, "いつもありがとうございます。", "またお便りします。", "目安です。", _dir, null));
        var text = Read(result.OutputPath).Text;
        Assert.Contains("41歳の誕生日", text);
        Assert.Contains("山田 太郎", text);
    }

    [Fact]
    public void PrepSheet_PagePerAppointmentAndEmptyDay()
    {
        var day = new DateOnly(2026, 4, 1);
        var at = new DateTimeOffset(2026, 4, 1, 10, 0, 0, TimeSpan.FromHours(9));
        var person = new PrepSheetContentBuilder.CustomerLookup("c1", "山田 太郎", Birth, null, Gender.Male);
        var inputs = new List<PrepSheetAppointmentInput>
        {
            PrepSheetContentBuilder.Build(Engine, new AppointmentDto("a1", "山田 太郎", at, "住まい", "予約", "間取り図持参"), person, day, null, null, null, false),
            PrepSheetContentBuilder.Build(Engine, new AppointmentDto("a2", "佐藤 花子", at.AddHours(2), "仕事", "予約", ""), null, day, null, null, null, true),
        };
        Assert.NotNull(inputs[0].Chart);
        Assert.Null(inputs[1].Chart);
        var (pages, text) = Read(new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(day, inputs, _dir)).OutputPath);
        Assert.True(pages >= 2);
        Assert.Contains("間取り図持参", text);
        Assert.Contains("佐藤 花子", text);
        // A day with no appointments still produces a one-page sheet.
        Assert.Equal(1, Read(new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(day, [], _dir)).OutputPath).Pages);
    }
}
