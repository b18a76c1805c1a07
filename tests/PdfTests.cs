/*
 * Writes real PDF, text, RTF and ICS files into a temporary folder for each instance, then reads
 * them back. Read checks the PDF header and opens the file with PdfSharp to count pages. It then
 * runs the external pdftotext tool for the text, so these tests need that tool on the path. Charts
 * come from one shared engine and reading use case with a fixed birth profile that varies only by
 * name or rule set. The lifetime report test builds a Xuankong chart directly and checks its
 * palace cells in the extracted text. In builds where AppEdition.IsPremium is false, it checks
 * only that no lines exist.
 */
using System.Diagnostics;
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Pdf;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Presentation.ViewModels;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using PdfSharp.Pdf.IO;

namespace FengshuiPro.Tests;

public sealed class PdfTests : IDisposable
{
    private static readonly FengshuiCalculationEngine Engine = new();
    private static readonly ExecuteReadingUseCase Reading = new(Engine, new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());
    /// <summary>
    /// Every exporter below writes into this folder, and Dispose deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fsp-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static ReadingRequest Request(string name = "山田 太郎", string ruleSetId = "FENGSHUI_STANDARD") =>
        new(name, new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male, ruleSetId, "総合鑑定");

    /// <summary>
    /// The chart depends only on the name here, so family members differ in name alone.
    /// </summary>
    private static FengshuiChart Chart(string name = "山田 太郎") => Reading.ComputeChart(Request(name));

    // Text of a written PDF as a reader sees it (pdftotext, poppler-utils).
    internal static (int Pages, string Text) Read(string path)
    {
        // The whole file is read as text just to compare its first four characters with the PDF
        // signature.
        Assert.Equal("%PDF", File.ReadAllText(path)[..4]);
        // Import mode is enough to read the page count and leaves the file unchanged.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // -layout keeps columns in place and the trailing - sends the text to standard output; the
        // path is quoted so spaces in it survive.
        var psi = new ProcessStartInfo("pdftotext", $"-layout \"{path}\" -") { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
        // process.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (doc.PageCount, text);
    }

    [Fact]
    public async Task ReadingReport_StandardAndTrial()
    {
        var reading = Reading.Execute(Request());
        var exporter = new FengshuiPdfReportExporter();
        var lines = new List<ReadingLineDto> { new("本命卦", "本命卦", "坎", "東四命") };
        var request = new ReportExportRequest("山田 太郎", "総合鑑定", "標準", reading.ReadingText, lines, _dir, ReportExportKind.Standard);
        var result = await exporter.ExportAsync(request);
        var (pages, text) = Read(result.OutputPath);
        // A standard report spans at least three pages.
        Assert.True(pages >= 3);
        Assert.Contains("山田 太郎", text);
        // Non-trial output must carry no trial wording.
        Assert.DoesNotContain("体験版", text);
        // The with expression copies the request, changing only IsTrial and Kind; the trial
        // summary must show the trial banner.
        var trial = Read((await exporter.ExportAsync(request with { IsTrial = true, Kind = ReportExportKind.Summary })).OutputPath).Text;
        Assert.Contains("【体験版・SAMPLE】", trial);
        // A whitespace-only customer name is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => exporter.ExportAsync(request with { CustomerName = " " }));
    }

    [Fact]
    public void ToolPdfs_CarryTheirInput()
    {
        var chart = Chart();
        var calendar = new FengshuiCalendarPdfExporter(Engine).Export(new FengshuiCalendarPdfRequest("山田 太郎", 2026, chart, _dir));
        Assert.Contains("2026", Read(calendar.OutputPath).Text);
        var techo = new FengshuiTechoPdfExporter(Engine).Export(new FengshuiTechoPdfRequest("山田 太郎", 2026, chart, _dir));
        // Both ASCII and full-width spaces are removed before matching the title, so any spacing
        // added by layout extraction does not matter.
        Assert.Contains("年間開運手帳", Read(techo.OutputPath).Text.Replace(" ", "").Replace("　", ""));
        // The window is thirty days starting 1 March 2026.
        var taku = new FengshuiTakujitsuPdfExporter(Engine).Export(new FengshuiTakujitsuPdfRequest("山田 太郎", new DateOnly(2026, 3, 1), 30, chart, _dir));
        Assert.Contains("山田 太郎", Read(taku.OutputPath).Text);
        var diff = new FengshuiDiffPdfExporter(Engine).Export(new FengshuiDiffPdfRequest("山田 太郎", chart, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 1), true, _dir));
        Assert.Contains("流年", Read(diff.OutputPath).Text);
        // The comparison entries cover every catalog rule set, each charted from the same birth
        // profile.
        var entries = RuleSetComparisonBuilder.Build(new DefaultRuleSetCatalog(), id => Reading.ComputeChart(Request(ruleSetId: id)));
        var rules = new RuleSetComparisonPdfExporter().Export(new RuleSetComparisonPdfRequest("山田 太郎", "1985年6月15日生まれ", entries, _dir));
        // The first entry's display name must reach the PDF text.
        Assert.Contains(entries[0].DisplayName, Read(rules.OutputPath).Text);
        // Each member's chart is computed from their own name with the shared birth profile.
        var family = new FamilyMatrixPdfExporter(Engine).Export(new FamilyMatrixPdfRequest("山田家",
            new[] { "甲 一郎", "乙 花子", "丙 次郎" }.Select(n => new FamilyMatrixMember(n, Chart(n))).ToList(), _dir));
        Assert.Contains("乙 花子", Read(family.OutputPath).Text);
        // An empty customer name makes the calendar export throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new FengshuiCalendarPdfExporter(Engine).Export(new FengshuiCalendarPdfRequest("", 2026, chart, _dir)));
    }

    [Fact]
    public void TextReportAndIcs()
    {
        var reading = Reading.Execute(Request());
        var request = new TextReportExportRequest("山田 太郎", "総合鑑定", "標準", reading.ReadingText, [new("本命卦", "本命卦", "坎", "")], _dir, TextReportFormat.Txt);
        // Txt output must contain the section bracket used in the reading text.
        Assert.Contains("【", File.ReadAllText(new TextReportExporter().Export(request).OutputPath));
        // Rtf output must begin with the RTF header.
        Assert.StartsWith("{\\rtf1", File.ReadAllText(new TextReportExporter().Export(request with { Format = TextReportFormat.Rtf }).OutputPath));
        // The first appointment is at 10:00 on 1 April 2026 at UTC+9, the same day the ICS window
        // starts.
        var at = new DateTimeOffset(2026, 4, 1, 10, 0, 0, TimeSpan.FromHours(9));
        // The first two appointments fall inside the 30-day window from 1 April; the third, 40
        // days later, falls outside it.
        var appointments = new List<AppointmentDto> { new("a1", "甲", at, "住まい", "予約", "", 5000), new("a2", "乙", at.AddDays(2), "仕事", "予約", ""), new("a3", "丙", at.AddDays(40), "", "", "") };
        var ics = new IcsExporter().Export(new IcsExportRequest(appointments, new DateOnly(2026, 4, 1), 30, _dir));
        Assert.Equal(2, ics.EventCount);
        // Splitting on BEGIN:VEVENT gives one more piece than there are occurrences, so
        // subtracting 1 counts the events written.
        Assert.Equal(2, File.ReadAllText(ics.OutputPath).Split("BEGIN:VEVENT").Length - 1);
    }

    // Lines as App's sample export builds them: premium-only, so the Pro build gets none.
    [Fact]
    public async Task LifetimeReport_FillsHouseGridAndLibraryTables()
    {
        // A facing of 180 degrees and occupancy in 2024 give the chart a Xuankong board, which the
        // house grid lines read.
        var chart = Engine.Calculate(new BirthProfile("山田 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male),
            new DefaultRuleSetCatalog().GetRequired("FENGSHUI_STANDARD").Profile, null, new XuankongInput(180, 2024));
        var lines = ShellViewModel.BuildLifetimeReportLines(chart, Engine);
        if (!AppEdition.IsPremium)
        {
            Assert.Empty(lines);
            return;
        }
        var request = new ReportExportRequest("山田 太郎", FengshuiLifetimeReport.Theme, "標準", Reading.Execute(Request()).ReadingText, lines, _dir, ReportExportKind.BaZhai);
        // All spaces are removed so each palace cell can be matched as one unbroken string.
        var text = Read((await new FengshuiPdfReportExporter().ExportAsync(request)).OutputPath).Text.Replace(" ", "");
        // Every palace must appear with its base, mountain and facing stars.
        Assert.All(chart.Xuankong!.Palaces, p => Assert.Contains($"運{p.BaseStar}・山{p.MountainStar}・向{p.FacingStar}", text));
        // The 太歳 entry names one or two characters, followed by the three stars of its palace.
        Assert.Matches("太歳＝.{1,2}（運\\d・山\\d・向\\d）", text);
        foreach (var row in new[] { "流年の中宮星×本命卦の深読み", "三元九運の深読み", "玄関×生気", "「靴と傘の置き方」" })
            Assert.Contains(row, text);
        // This row title is expected to be absent from a BaZhai lifetime report.
        Assert.DoesNotContain("本命卦×分野の深読み", text);
    }
}
