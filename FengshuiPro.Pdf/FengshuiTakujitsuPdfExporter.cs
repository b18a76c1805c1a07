/*
 * Builds a client report of favourable days for moving, rearranging and opening a shop, and writes
 * it to disk as a PDF. Export validates the request and clamps the day count. It then runs
 * FengshuiTakujitsuBuilder once per requested purpose and composes a QuestPDF document with a
 * cover summary, one page per purpose result and a closing notes page. Afterwards it saves the
 * file under a timestamped name and returns the path, size, page count and candidate total. The
 * same materialized results feed the cover counts, the purpose pages and the returned total, so
 * all three agree.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// 「目的別・択日」レポート。
/// </summary>
public sealed class FengshuiTakujitsuPdfExporter : IFengshuiTakujitsuPdfExporter
{
    /// <summary>
    /// The only state the exporter holds; it is handed to the builder for every purpose, while the
    /// page helpers are static.
    /// </summary>
    private readonly IFengshuiCalculationEngine _engine;

    public FengshuiTakujitsuPdfExporter(IFengshuiCalculationEngine engine)
    {
        _engine = engine;
    }

    public FengshuiTakujitsuPdfResult Export(FengshuiTakujitsuPdfRequest request)
    {
        // Validation runs before any calculation or file output.
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // The clamped count, not request.Days, drives both the builder and the end date, so the
        // cover period matches the data. The range is inclusive: from March 1 with 30 days, toDate
        // is March 30.
        var days = FengshuiTakujitsuBuilder.ClampDays(request.Days);
        var toDate = request.FromDate.AddDays(days - 1);

        // With no purpose given, every entry in FengshuiTakujitsuPurposes.All is built and gets
        // its own page; otherwise a single-element array is used.
        var purposes = request.Purpose.HasValue
            ? new FengshuiTakujitsuPurpose[] { request.Purpose.Value }
            : FengshuiTakujitsuPurposes.All;
        // ToList makes each Build call run once. The results are enumerated several times
        // afterwards (the sum, twice on the cover, and the purpose pages), and a lazy Select would
        // repeat the calculation each time.
        var results = purposes
            .Select(pu => FengshuiTakujitsuBuilder.Build(request.Chart, _engine, pu, request.FromDate, days))
            .ToList();
        var totalCandidates = results.Sum(r => r.Candidates.Count);

        var document = Document.Create(container =>
        {
            // Page order is cover, then one page per purpose in the order of purposes, then the
            // closing page.
            AddCoverPage(container, ctx, request, days, toDate, results);
            foreach (var result in results)
            {
                AddPurposePage(container, ctx, result);
            }

            ToolsPdfCommon.AddClosingPage(
                container,
                ctx,
                "ご利用にあたって",
                "日の印は、本命卦の生気・絶命の方位が表す十二支と、その日の十二支との関係による目安です。暦注（六曜・選日など）は含みません。方位は、本命卦の八宅盤の游星のうち用途で重視する吉方から、その日が属する節月の太歳・歳破・五黄の方位を除いたものです。候補日は風水の枠内の目安であり、結果を保証するものではありません。日取りは、ご自身の都合や周囲の事情と合わせてお決めください。");
        });

        // The customer name and the purpose label go into the file name, so the whole name passes
        // through MakeSafeFileName. The seconds-level timestamp keeps separate runs for one
        // customer apart.
        var label = request.Purpose.HasValue ? FengshuiTakujitsuPurposes.Label(request.Purpose.Value) : "3用途";
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_択日レポート_{label}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        // The file must exist before the result is built, because its size and page count are read
        // back from the written file.
        document.GeneratePdf(path);

        return new FengshuiTakujitsuPdfResult(
            path,
            new FileInfo(path).Length,
            PdfPageCounter.Count(path),
            totalCandidates,
            DateTimeOffset.Now,
            $"目的別択日レポート（{label}）を作成しました。候補日 {totalCandidates} 件。");
    }

    /// <summary>
    /// The cover page holds a key-value table (name, gua, period, per-purpose counts, creation
    /// date) followed by a box explaining how days and directions are chosen.
    /// </summary>
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        FengshuiTakujitsuPdfRequest request,
        int days,
        DateOnly toDate,
        IReadOnlyList<TakujitsuPurposeResult> results)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "目的別　択日レポート", "引越し・模様替え・開店にむけた日取りの目安");

                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本命卦", ToolsPdfCommon.GuaLabel(request.Chart));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{request.FromDate.ToString("yyyy年M月d日")} 〜 {toDate.ToString("yyyy年M月d日")}（{days}日間）");
                    foreach (var result in results)
                    {
                        // The ◎ and ○ figures count candidates by exact match on the Mark string;
                        // the first figure is the full candidate count.
                        PdfReportComponents.AddKeyValueRow(table, ctx, FengshuiTakujitsuPurposes.Label(result.Purpose), $"候補日 {result.Candidates.Count} 件（◎ {result.Candidates.Count(c => c.Mark == "◎")}・○ {result.Candidates.Count(c => c.Mark == "○")}）");
                    }
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    box.Item().Text("日の選び方").FontSize(11).SemiBold().FontColor(p.Navy);
                    box.Item().PaddingTop(4).Text("1. 日の印：本命卦の生気の方位の十二支と同じ日を◎、その三合の日を○とし、絶命の方位の十二支の日は△（無理を避ける日）とします。\n2. 方位：用途で重視する游星の方位から、その日が属する節月の太歳・歳破・五黄の方位を除いた方位を「使える方位」とします。\n3. 候補日：◎か○の日で、使える方位が残る日です。")
                        .FontSize(9.8f).LineHeight(1.6f);
                    foreach (var result in results)
                    {
                        box.Item().PaddingTop(5).Text($"{FengshuiTakujitsuPurposes.Label(result.Purpose)}：{FengshuiTakujitsuPurposes.Rationale(result.Purpose)}")
                            .FontSize(9.4f).LineHeight(1.5f).FontColor(p.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Each purpose page has a heading naming the preferred stars and the number of △ days, then a
    /// table of candidates and a colour legend.
    /// </summary>
    private static void AddPurposePage(
        IDocumentContainer container,
        PdfReportContext ctx,
        TakujitsuPurposeResult result)
    {
        var p = ctx.Palette;
        var label = FengshuiTakujitsuPurposes.Label(result.Purpose);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    label + "の候補日",
                    $"重視する游星：{string.Join("・", result.PreferredStars.Select(s => s.Kanji()))}　／　無理を避ける△の日 {result.AvoidDayCount} 日");

                // When there are no candidates, the page shows only a notice and returns early,
                // skipping the table and legend. The footer is still added because it sits outside
                // this column lambda.
                if (result.Candidates.Count == 0)
                {
                    column.Item().PaddingTop(14).Text("この期間には、条件に合う候補日がありませんでした。期間を広げてお試しください。").FontSize(10.5f);
                    return;
                }

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(104);  // 日付
                        columns.ConstantColumn(26);   // 印
                        columns.ConstantColumn(66);   // 節月
                        columns.RelativeColumn(1.1f); // 使える方位
                        columns.RelativeColumn(1.3f); // 避ける方位
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "日付", "印", "節月", "使える方位", "避ける方位（太歳・歳破・五黄）" })
                        {
                            header.Cell().Background(p.Navy).Padding(4)
                                .Text(h).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    var rowIndex = 0;
                    foreach (var day in result.Candidates)
                    {
                        // Banding applies only with PremiumInnerPages, and because of && the
                        // counter advances only then. On premium pages, rows 0, 1 and 2 come out
                        // white, washi and white.
                        var band = ctx.PremiumInnerPages && rowIndex++ % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Each call opens the next table cell, so the five calls below must stay
                        // in the same order as the five column definitions.
                        IContainer Cell() => table.Cell().Background(band).BorderBottom(0.7f).BorderColor(p.Line).Padding(3.5f);
                        Cell().Text($"{day.Date.ToString("M月d日")}（{day.Weekday}）{day.Branch}").FontSize(9).SemiBold();
                        // ◎ is green and any other mark is blue, matching the legend colours
                        // below.
                        Cell().Text(day.Mark).FontSize(10).Bold().FontColor(day.Mark == "◎" ? "#1F9D57" : "#2F77C7");
                        Cell().Text(day.SetsuMonthLabel).FontSize(8.4f).FontColor(p.SubInk);
                        Cell().Text(ToolsPdfCommon.AuspiciousText(day.UsableDirections)).FontSize(8.6f).FontColor(p.Navy);
                        Cell().Text(day.AvoidText).FontSize(8.4f).FontColor(p.SubInk);
                    }
                });

                // The legend covers only ◎ and ○ because candidate days carry only those marks, as
                // the cover explains.
                column.Item().PaddingTop(8).Row(row =>
                {
                    row.AutoItem().Text("◎ 生気の日").FontSize(9).FontColor("#1F9D57");
                    row.ConstantItem(14);
                    row.AutoItem().Text("○ 生気と三合の日").FontSize(9).FontColor("#2F77C7");
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
