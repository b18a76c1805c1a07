/*
 * Renders a customer's yearly planner PDF from one request. It checks the customer name and output
 * directory, builds a shared PdfReportContext, and calls FengshuiTechoBuilder with the calculation
 * engine to produce one TechoData for the year. It then adds pages in a fixed order: cover, year
 * start, direction guide, one page per entry in data.Months, and a reflection page. The annual
 * grand duke and year-breaker directions from data.Annual are drawn on the yearly board and again
 * on every monthly board. After the file is written, it is read back to report its size and page
 * count.
 */
using System.IO;
using System.Linq;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Application;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// 流年開運機能の PDF 出力機。年間開運手帳（表紙 + 年度の始まり + 吉方ガイド + 各節月 + ふりかえり）を出す。
/// </summary>
public sealed class FengshuiTechoPdfExporter : IFengshuiTechoPdfExporter
{
    /// <summary>
    /// Only the builder uses this engine. The exporter holds no other state between exports.
    /// </summary>
    private readonly IFengshuiCalculationEngine engine;

    public FengshuiTechoPdfExporter(IFengshuiCalculationEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// Validation runs before anything is built or written. After that, the steps run in order:
    /// build data, compose pages, write the PDF, then measure the written file.
    /// </summary>
    public FengshuiTechoPdfResult Export(FengshuiTechoPdfRequest request)
    {
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var chart = request.Chart;
        // The page builders share one TechoData. The order of data.Months sets both the row order
        // of the year-start table and the order of the month pages.
        TechoData data = FengshuiTechoBuilder.Build(chart, engine, request.Year);

        // QuestPDF lays pages out in the order this lambda adds them, so moving a call moves that
        // page in the PDF.
        var document = Document.Create(container =>
        {
            PdfReportComponents.AddClassicCoverPage(
                container, ctx, request.CustomerName,
                $"{request.Year}年版",
                chart.Profile.DisplayName,
                new PdfReportComponents.ClassicCoverContent(
                    "年　間　開　運　手　帳",
                    "―　本命卦の吉方を、毎月の暮らしに　―",
                    "風",
                    $"{request.Year}年版　流年・流月の九星盤と吉方",
                    "本書は風水に基づく日々の目安です。"));
            AddYearStartPage(container, ctx, request, data);
            AddDirectionGuidePage(container, ctx, chart);
            foreach (TechoMonthPage page in data.Months)
            {
                AddMonthPage(container, ctx, chart, data, page);
            }
            AddMemoPage(container, ctx, request.Year);
        });

        // The whole name, including the customer name, goes through MakeSafeFileName. The local
        // timestamp has one-second resolution, so two exports for the same customer and year in
        // the same second map to the same path.
        string filename = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{System.DateTime.Now:yyyyMMdd_HHmmss}_年間開運手帳_{request.Year}年.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, filename);
        document.GeneratePdf(outputPath);
        // Byte length and page count come from the file on disk, so GeneratePdf must have finished
        // first. The completion time is taken after writing, as a local DateTimeOffset.
        return new FengshuiTechoPdfResult(outputPath, new FileInfo(outputPath).Length, PdfPageCounter.Count(outputPath),
            System.DateTimeOffset.Now, $"年間開運手帳（{request.Year}年）を作成しました。");
    }

    /// <summary>
    /// Builds one page with the annual board and this year's direction text side by side, then the
    /// board legend, then a table of every solar month with its approximate period, monthly center
    /// star and five-yellow direction.
    /// </summary>
    private static void AddYearStartPage(IDocumentContainer container, PdfReportContext ctx, FengshuiTechoPdfRequest request, TechoData data)
    {
        PdfPalette p = ctx.Palette;
        AnnualBoardInfo a = data.Annual;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年のはじめに",
                    request.CustomerName + " 様　" + ToolsPdfCommon.GuaLabel(request.Chart));

                // 流年九星盤（中心・八方位）と、今年どこにどう動くか。
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.ConstantItem(260).Column(col =>
                    {
                        col.Item().Text($"{request.Year}年　流年九星盤").FontSize(11).SemiBold().FontColor(p.Navy);
                        // The board is drawn at size 82 with the annual grand duke and year
                        // breaker passed in so those directions are marked. The month pages draw
                        // at 80 with the same annual pair.
                        col.Item().PaddingTop(4).Element(e =>
                            ToolsPdfCommon.AddNineStarBoard(e, ctx, request.Chart, a.Board, 82, a.GrandDuke, a.YearBreaker));
                    });
                    row.ConstantItem(14);
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("今年の方位").FontSize(11).SemiBold().FontColor(p.Navy);
                        // The five lines are joined with \n into a single Text element, so
                        // LineHeight 1.6 controls the spacing between them.
                        col.Item().PaddingTop(4).Text(
                            $"流年中宮：{a.CenterStar}・{NineStarBoards.ShortName(a.CenterStar)}\n" +
                            $"太歳：{a.GrandDuke.Kanji()}（{a.GrandDukeStar.Kanji()}）\n" +
                            $"歳破：{a.YearBreaker.Kanji()}（{a.YearBreakerStar.Kanji()}）\n" +
                            $"五黄：{a.FiveYellowLabel}\n" +
                            $"活かす方位：{a.HighlightDirection.Kanji()}（{a.HighlightStar.Kanji()}）")
                            .FontSize(9.8f).LineHeight(1.6f);
                        col.Item().PaddingTop(8).Text("今年使える吉方").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(2)
                            .Text(ToolsPdfCommon.AuspiciousText(a.UsableAuspicious))
                            .FontSize(9.8f).LineHeight(1.5f);
                    });
                });
                ToolsPdfCommon.AddBoardLegend(column, ctx, 6);

                column.Item().PaddingTop(12).Text("節月と西暦の月のずれ").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(2)
                    .Text("この手帳の月ページは、節入りの目安日で区切る「節月」です。西暦の月とは半月ほどずれ、1月上旬は前年の最後の節月（丑月）に含まれます。")
                    .FontSize(9.2f).FontColor(p.SubInk).LineHeight(1.5f);
                // The page, center-star and five-yellow columns have fixed widths of 54, 80 and
                // 54. The period column takes whatever width remains.
                column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(54);
                        columns.RelativeColumn();
                        columns.ConstantColumn(80);
                        columns.ConstantColumn(54);
                    });
                    table.Header(header =>
                    {
                        foreach (string h in new[] { "ページ", "節月（目安の期間）", "月中宮", "五黄" })
                        {
                            header.Cell().Background(p.Navy).Padding(3.5f).Text(h)
                                .FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    int r = 0;
                    foreach (TechoMonthPage page in data.Months)
                    {
                        MonthBoardInfo m = page.Month;
                        // The && short-circuits, so r only advances when PremiumInnerPages is on.
                        // With it off, every row is white. With it on, rows 0, 2, 4 are white and
                        // rows 1, 3, 5 are Washi: r is tested before it is incremented, so the
                        // first row tests 0 and is white, and the second tests 1 and is Washi.
                        string bg = ctx.PremiumInnerPages && (r++ % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"第{m.MonthIndex}節月").FontSize(8.8f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"{m.Branch}月　{m.Start:yyyy/M/d}頃〜{m.End:yyyy/M/d}頃").FontSize(8.8f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"{m.CenterStar}・{NineStarBoards.ShortName(m.CenterStar)}").FontSize(8.8f).SemiBold();
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text(m.FiveYellowLabel).FontSize(8.8f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Lists the eight directions of the chart's BaZhai reading, one row each, followed by a note
    /// on how to use them. The note's sentence about monthly usable directions describes the month
    /// pages' data.
    /// </summary>
    private static void AddDirectionGuidePage(IDocumentContainer container, PdfReportContext ctx, FengshuiChart chart)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "本命卦の吉方ガイド", ToolsPdfCommon.GuaLabel(chart) + "の八方位と游星");
                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(52);
                        columns.ConstantColumn(66);
                        columns.ConstantColumn(60);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (string h in new[] { "方位", "游星", "吉凶", "司る事柄" })
                        {
                            header.Cell().Background(p.Navy).Padding(5).Text(h)
                                .FontSize(9.5f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    int r = 0;
                    // Concat keeps the four auspicious rows first and the four inauspicious rows
                    // after them, each in the order the chart supplies.
                    foreach (DirectionReading d in chart.BaZhai.FourAuspicious.Concat(chart.BaZhai.FourInauspicious))
                    {
                        string bg = ctx.PremiumInnerPages && (r++ % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(d.Direction.Kanji()).FontSize(10).SemiBold();
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(d.Star.Kanji() + "（" + d.Star.StarName() + "）").FontSize(9.6f);
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(d.Star.RankLabel()).FontSize(9.6f).FontColor(d.IsAuspicious ? p.Navy : p.SubInk);
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(d.Star.DomainText()).FontSize(9.4f);
                    }
                });
                // chart.Gua.BoundaryNote is appended directly after the fixed sentences with no
                // separator, so any spacing or line break must come from the note itself.
                column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text("四吉方（生気・天医・延年・伏位）は暮らしの中心に、四凶方（禍害・六殺・五鬼・絶命）は水回りや収納に充てるのが八宅の基本です。" +
                          "毎月のページでは、その月の五黄と、年の太歳・歳破に当たる方位を除いた「使える吉方」を示します。" + chart.Gua.BoundaryNote)
                    .FontSize(9.6f).LineHeight(1.55f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Builds one page per solar month: a heading with the approximate period, the monthly board
    /// beside the month's center star, hazards and usable directions, then the legend, the good-day
    /// table and four memo lines.
    /// </summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, FengshuiChart chart, TechoData data, TechoMonthPage pageData)
    {
        PdfPalette p = ctx.Palette;
        MonthBoardInfo m = pageData.Month;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    $"第{m.MonthIndex}節月　{m.Branch}月",
                    $"{m.Start:yyyy年M月d日}頃 〜 {m.End:yyyy年M月d日}頃（{data.FengshuiYear}年の{m.MonthIndex}番目の節月）");

                column.Item().PaddingTop(10).Row(row =>
                {
                    row.ConstantItem(246).Column(col =>
                    {
                        // The monthly board is drawn with the annual grand duke and year breaker,
                        // so each month page marks both the month's own hazards and the year's.
                        col.Item().Element(e =>
                            ToolsPdfCommon.AddNineStarBoard(e, ctx, chart, m.Board, 80,
                                data.Annual.GrandDuke, data.Annual.YearBreaker));
                    });
                    row.ConstantItem(14);
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text($"月中宮　{m.CenterStar}・{NineStarBoards.ShortName(m.CenterStar)}").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(3).Text("五黄の方位　" + m.FiveYellowLabel).FontSize(10);
                        col.Item().PaddingTop(3).Text("年の太歳　" + data.Annual.GrandDuke.Kanji() + "／歳破　" + data.Annual.YearBreaker.Kanji()).FontSize(10);
                        col.Item().PaddingTop(8).Text("この月に使える吉方").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        // When no auspicious direction survives, a fixed sentence is printed
                        // instead of passing an empty list to AuspiciousText. The sentence says
                        // every auspicious direction overlaps the grand duke, year breaker or five
                        // yellow.
                        col.Item().PaddingTop(2).Text(m.UsableAuspicious.Count == 0
                            ? "吉方がすべて太歳・歳破・五黄に重なります。"
                            : ToolsPdfCommon.AuspiciousText(m.UsableAuspicious)).FontSize(10).LineHeight(1.5f);
                    });
                });
                ToolsPdfCommon.AddBoardLegend(column, ctx, 4);

                column.Item().PaddingTop(10).Text("◎○の日（本命卦の生気の十二支とその三合）").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                // With no good days, a one-line message replaces the table, so a table with no
                // rows is never emitted.
                if (pageData.GoodDays.Count == 0)
                {
                    column.Item().PaddingTop(3).Text("この節月には◎○の日がありません。").FontSize(9.6f);
                }
                else
                {
                    column.Item().PaddingTop(3).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(92);
                            columns.ConstantColumn(26);
                            columns.RelativeColumn();
                        });
                        int r = 0;
                        foreach (TakujitsuDay d in pageData.GoodDays)
                        {
                            // Row shading follows the same rule as the other tables: only with
                            // PremiumInnerPages on, alternating white and Washi starting from
                            // white.
                            string bg = ctx.PremiumInnerPages && (r++ % 2 == 1) ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                                .Text($"{d.Date:M月d日}（{d.Weekday}）{d.Branch}").FontSize(9).SemiBold();
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                                .Text(d.Mark).FontSize(9.6f).Bold().FontColor(d.Mark == "◎" ? "#1F9D57" : "#2F77C7");
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                                .Text(d.Note).FontSize(8.6f).FontColor(p.SubInk);
                        }
                    });
                }

                column.Item().PaddingTop(10).Text("メモ").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                for (int i = 0; i < 4; i++)
                {
                    column.Item().PaddingTop(14).LineHorizontal(0.5f).LineColor(p.Line);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMemoPage(IDocumentContainer container, PdfReportContext ctx, int year)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年のふりかえり", "気づいたこと・整えたこと・次の一年へ");
                for (int i = 0; i < 12; i++)
                {
                    column.Item().PaddingTop(20).LineHorizontal(0.5f).LineColor(p.Line);
                }
                column.Item().PaddingTop(20).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's own disclaimer comes first, followed by two fixed lines: one
                // saying the book does not guarantee outcomes, and one asking readers not to copy
                // it without permission.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n" +
                                                 "・本書は風水の枠内の目安であり、将来の結果を保証するものではありません。\n" +
                                                 "・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.4f).LineHeight(1.55f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
