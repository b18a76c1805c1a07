/*
 * Builds a client's yearly feng shui calendar as a PDF and writes it to disk. Export asks
 * FengshuiCalendarBuilder for one FengshuiYearCalendar and passes that single object to three page
 * builders. These run in a fixed order inside Document.Create: an overview page with the annual
 * board, two pages of monthly boards, then a summary table. All pages share one PdfReportContext,
 * which supplies the palette, page setup and footer. After GeneratePdf writes the file, Export
 * reads the file's size and page count back from disk to fill the result.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FengshuiPro.Pdf;

/// <summary>
/// 風水年暦・月盤 PDF 出力（FortuneKit.Pdf の共通ビルダーを使用）。
/// 帳票は、ビジネス資料として読みやすいことを目指し、共通の余白・表（FortuneKit.Pdf）を使います。
/// </summary>
public sealed class FengshuiCalendarPdfExporter : IFengshuiCalendarPdfExporter
{
    /// <summary>
    /// Passed only to FengshuiCalendarBuilder.BuildYear; the page builders never call the engine
    /// and only read the calendar it helped produce.
    /// </summary>
    private readonly IFengshuiCalculationEngine _engine;

    /// <summary>年暦PDF出力クラスを初期化します</summary>
    public FengshuiCalendarPdfExporter(IFengshuiCalculationEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// 風水年暦PDFを出力します（表紙＝流年盤、次の2ページ＝十二節月の月盤、最終ページ＝月ごとの表）
    /// </summary>
    public FengshuiCalendarPdfResult Export(FengshuiCalendarPdfRequest request)
    {
        // Validation runs before any calculation or rendering, so a bad customer name or output
        // folder stops the export before any file is written.
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        PdfReportContext ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        FengshuiChart chart = request.Chart;
        // The calendar is computed once here, and the overview, the month boards and the month
        // list all read this same object, so the three views always show the same stars and
        // directions.
        FengshuiYearCalendar cal = FengshuiCalendarBuilder.BuildYear(chart, _engine, request.Year);

        // The call order inside this lambda is the page order of the PDF: the overview first, then
        // the two board pages, then the list page.
        Document document = Document.Create(container =>
        {
            AddOverviewPage(container, ctx, request, cal);
            AddMonthBoardPages(container, ctx, chart, cal);
            AddMonthListPage(container, ctx, cal);
        });

        // The customer name is user-entered text, so the composed name goes through
        // MakeSafeFileName before it becomes part of the path; the timestamp is precise to the
        // second.
        string fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_風水年暦_{request.Year}年.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(outputPath);
        // Size and page count are read from the written file rather than from the document model,
        // so this must follow GeneratePdf.
        return new FengshuiCalendarPdfResult(outputPath, new FileInfo(outputPath).Length, PdfPageCounter.Count(outputPath),
            DateTimeOffset.Now, $"風水年暦（{request.Year}年）を作成しました。");
    }

    private static void AddOverviewPage(IDocumentContainer container, PdfReportContext ctx,
        FengshuiCalendarPdfRequest request, FengshuiYearCalendar cal)
    {
        PdfPalette p = ctx.Palette;
        FengshuiChart chart = request.Chart;
        AnnualBoardInfo annual = cal.Annual;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "風水年暦　" + request.Year + "年", "流年九星盤と、太歳・歳破・五黄の方位");
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // Fixed-width label column, with the value column taking the remaining
                        // width.
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本命卦", ToolsPdfCommon.GuaLabel(chart));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "流年中宮",
                        annual.CenterStar + "・" + NineStarBoards.ShortName(annual.CenterStar) + "（" + request.Year + "年は立春の目安日 2月4日頃から翌年の節分の頃まで）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "太歳の方位",
                        annual.GrandDuke.Kanji() + "（本命卦では" + annual.GrandDukeStar.Kanji() + "・" + annual.GrandDukeStar.RankLabel() + "）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "歳破の方位",
                        annual.YearBreaker.Kanji() + "（本命卦では" + annual.YearBreakerStar.Kanji() + "・" + annual.YearBreakerStar.RankLabel() + "）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "五黄の方位",
                        annual.FiveYellow == null ? "中宮（外周の方位には現れない年）" : annual.FiveYellowLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "この年に使える吉方", ToolsPdfCommon.AuspiciousText(annual.UsableAuspicious));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(14).Text(request.Year + "年　流年九星盤").FontSize(12).SemiBold().FontColor(p.Navy);
                // The annual board also receives the Grand Duke and Year Breaker directions, while
                // the month boards below get only their board.
                column.Item().PaddingTop(4).AlignCenter().Element(e =>
                    ToolsPdfCommon.AddNineStarBoard(e, ctx, chart, annual.Board, 82, annual.GrandDuke, annual.YearBreaker));
                ToolsPdfCommon.AddBoardLegend(column, ctx, 6);
                column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text("年盤は、その年の流年中宮の九星を洛書の順に九宮へ配ったものです。太歳・歳破の方位は大きな造作（増改築・移転）を控える方位、五黄の宮は転居や造作を慎重にする方位として、本書の年運と同じ扱いにしています。「この年に使える吉方」は、本命卦の四吉方からこれらの方位を除いたものです。").FontSize(9.6f)
                    .LineHeight(1.55f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMonthBoardPages(IDocumentContainer container, PdfReportContext ctx, FengshuiChart chart, FengshuiYearCalendar cal)
    {
        PdfPalette p = ctx.Palette;
        // 月盤は2ページに3段ずつ
        for (int pageIndex = 0; pageIndex < 2; pageIndex++)
        {
            // Months are sliced six per page. With twelve months, page 0 takes months 1–6 and page
            // 1 takes months 7–12. With fewer months the second page is shorter, and with six or
            // fewer it renders no boards.
            List<MonthBoardInfo> months = cal.Months.Skip(pageIndex * 6).Take(6).ToList();
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    // The heading's upper bound comes from the slice size. With a full slice, page
                    // 1 reads 7〜12; with a short slice of four months it would read 7〜10.
                    PdfReportComponents.AddHeading(column, ctx, "流月九星盤　" + cal.FengshuiYear + "年（" + (pageIndex * 6 + 1) + "〜" + (pageIndex * 6 + months.Count) + "月目）",
                        "節月ごとの月盤。月の区切りは節入りの目安日で、西暦の月とは半月ほどずれます");
                    column.Item().PaddingTop(8).Table(grid =>
                    {
                        // The table places cells left to right and wraps after two, so six months
                        // become three rows of two boards.
                        grid.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); });
                        foreach (MonthBoardInfo m in months)
                        {
                            grid.Cell().PaddingBottom(6).Column(col =>
                            {
                                col.Item().Text("第" + m.MonthIndex + "節月　" + m.Title).FontSize(9.6f).SemiBold().FontColor(p.Navy);
                                col.Item().PaddingTop(2).Element(e => ToolsPdfCommon.AddNineStarBoard(e, ctx, chart, m.Board, 52));
                                col.Item().PaddingTop(2).Text("月中宮" + m.CenterStar + "・" + NineStarBoards.ShortName(m.CenterStar) + "　五黄＝" + m.FiveYellowLabel).FontSize(8.4f).FontColor(p.SubInk);
                                col.Item().Text("使える吉方：" + ToolsPdfCommon.AuspiciousText(m.UsableAuspicious)).FontSize(8.4f).FontColor(p.SubInk);
                            });
                        }
                    });
                    // The legend is added only after the second page's boards, so it appears once
                    // for both board pages.
                    if (pageIndex == 1)
                    {
                        ToolsPdfCommon.AddBoardLegend(column, ctx, 2);
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    private static void AddMonthListPage(IDocumentContainer container, PdfReportContext ctx, FengshuiYearCalendar cal)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月ごとの一覧　" + cal.FengshuiYear + "年", "節月・月中宮・五黄の方位・使える吉方");
                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // Three fixed columns hold the term month, the centre star and the Five
                        // Yellow; the list of usable auspicious directions takes the remaining
                        // width.
                        c.ConstantColumn(150);
                        c.ConstantColumn(80);
                        c.ConstantColumn(54);
                        c.RelativeColumn();
                    });
                    // Declared as a table header rather than a first row, so QuestPDF repeats it
                    // if the table spills onto another page.
                    table.Header(header =>
                    {
                        foreach (string title in new[] { "節月（目安）", "月中宮", "五黄", "使える吉方" })
                        {
                            header.Cell().Background(p.Navy).Padding(5).Text(title).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                        }
                    });
                    int row = 0;
                    foreach (MonthBoardInfo m in cal.Months)
                    {
                        // Striping applies only when PremiumInnerPages is set, and because &&
                        // short-circuits, row is only incremented then. With it set, the first
                        // month is white, the second Washi, the third white, and so on; without it
                        // every row is white.
                        string bg = ctx.PremiumInnerPages && (row++ % 2 == 1) ? p.Washi : "#FFFFFF";
                        // This local function captures the current iteration's bg. The four cells
                        // below use it, and four cells fill one table row in column order.
                        IContainer Cell(IContainer x) => x.Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5);
                        // Only the month and day of the start and end are printed, so a term
                        // crossing New Year reads, for example, 12/7頃〜1/5頃.
                        table.Cell().Element(Cell).Text(m.Branch + "月 " + m.Start.Month + "/" + m.Start.Day + "頃〜" + m.End.Month + "/" + m.End.Day + "頃").FontSize(9.2f);
                        table.Cell().Element(Cell).Text(m.CenterStar + "・" + NineStarBoards.ShortName(m.CenterStar)).FontSize(9.2f).SemiBold();
                        table.Cell().Element(Cell).Text(m.FiveYellowLabel).FontSize(9.2f);
                        table.Cell().Element(Cell).Text(ToolsPdfCommon.AuspiciousText(m.UsableAuspicious)).FontSize(9).FontColor(p.Navy);
                    }
                });
                column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text("月盤の月中宮は、年の干支から定まる正月（寅月）の星を起点に1か月ごとに1つずつ下がる規則で並べています（本書の月運と同じ）。節入りの日は標準的な目安日で、実際の節入りは年により前後1日ほどずれることがあります。この資料は風水の枠内の目安であり、将来の結果を保証するものではありません。").FontSize(9.4f)
                    .LineHeight(1.55f);
                column.Item().PaddingTop(12).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's own disclaimer comes first, and a fixed line about copying is
                // always appended after it.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.4f).LineHeight(1.55f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
