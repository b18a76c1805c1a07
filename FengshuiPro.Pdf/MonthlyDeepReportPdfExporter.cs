/*
 * Builds a monthly feng shui PDF for one customer and returns where it was saved along with its
 * size and page count. The year calendar is computed once from the request's chart and year. Both
 * the year-overview table and every month page read that same calendar, so they always agree.
 * Pages are added in a fixed sequence (cover, year page, one page per calendar month, closing
 * page). The file is written before its size and page count are read back from disk.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using System;
using System.Linq;
using System.IO;

namespace FengshuiPro.Pdf;

public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// The calculation engine is used only to build the year calendar in Export; the page-building
    /// methods are static and work from the calendar they are given.
    /// </summary>
    private readonly IFengshuiCalculationEngine _engine;

    public MonthlyDeepReportPdfExporter(IFengshuiCalculationEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Produces the whole report synchronously and writes it to disk. An exception thrown while
    /// validating, laying out or writing propagates to the caller and no result is returned.
    /// </summary>
    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        // Validation runs before any calculation or layout, so bad input stops the export before
        // anything is written.
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);

        // The context carries the palette and theme settings that every page-building call below
        // reads, so it must be created before the document is composed.
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var chart = request.Chart;
        // Built once so the table on the year page and the individual month pages show the same
        // months, dates and centre stars.
        var calendar = FengshuiCalendarBuilder.BuildYear(chart, _engine, request.FengshuiYear);

        var document = Document.Create(container =>
        {
            PdfReportComponents.AddClassicCoverPage(
                container, ctx, request.CustomerName,
                $"{request.FengshuiYear}年版",
                chart.Profile.DisplayName,
                new PdfReportComponents.ClassicCoverContent(
                    ToolLabel: "月\u3000運\u3000深\u3000掘\u3000り\u3000レ\u3000ポ\u3000ー\u3000ト",
                    Subtitle: "―\u3000流月九星盤と本命卦の八方位を、月ごとに読む\u3000―",
                    Emblem: "風",
                    PeriodLabel: $"{request.FengshuiYear}年（立春から翌年の立春前まで）の節月12か月",
                    CaveatLabel: "本書は風水に基づく月ごとの目安です。"));

            // QuestPDF emits pages in the order they are added, so the year overview always sits
            // between the cover and the first month page. Month pages follow the order of
            // calendar.Months.
            AddYearPage(container, ctx, request, calendar);
            foreach (var month in calendar.Months)
                AddMonthPage(container, ctx, request, calendar.Annual, month);

            ToolsPdfCommon.AddClosingPage(container, ctx, "ご利用にあたって",
                "月ページは、風水年の節月（節入りの目安日で区切る月）ごとに作っています。西暦の月とは半月ほどずれ、1月上旬は前年の最後の節月（丑月）に含まれます。「整える」は本命卦の吉方のうち五黄・太歳・歳破に当たらない方位、「控える」は五黄・太歳・歳破に当たる方位、「備える」は本命卦の凶方です。節入り日は標準的な目安日で、実際の節入りは年により前後1日ほどずれることがあります。風水の枠内の目安であり、将来の結果を保証するものではありません。");
        });

        // The name joins the customer name, the local time to the second and the year, and the
        // whole string goes through MakeSafeFileName before it is combined with the folder.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_月運深掘り_{request.FengshuiYear}年.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        // The result below reads the file length and page count from this path, so it depends on
        // this write having completed.
        document.GeneratePdf(path);

        return new MonthlyDeepReportPdfResult(
            path, new FileInfo(path).Length, PdfPageCounter.Count(path),
            DateTimeOffset.Now, $"月運深掘りレポート（{request.FengshuiYear}年）を作成しました。");
    }

    /// <summary>
    /// Lays out the year page: a heading, the chart narrative, the annual nine-star board beside a
    /// text summary, and a legend. Below them is a table with one row per calendar month.
    /// </summary>
    private static void AddYearPage(IDocumentContainer container, PdfReportContext ctx,
        MonthlyDeepReportPdfRequest request, FengshuiYearCalendar calendar)
    {
        var p = ctx.Palette;
        var annual = calendar.Annual;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    $"{request.FengshuiYear}年のはじめに",
                    $"{request.CustomerName} 様　{ToolsPdfCommon.GuaLabel(request.Chart)}");
                column.Item().PaddingTop(6).Text(request.GuaNarrative).LineHeight(1.55f).FontSize(9.4f).FontColor(p.SubInk);

                column.Item().PaddingTop(10).Row(row =>
                {
                    // Three row items: a 240-point fixed column for the board, a 14-point spacer,
                    // and a relative item that takes the rest of the width for the summary text.
                    row.ConstantItem(240).Column(col =>
                    {
                        col.Item().Text($"{request.FengshuiYear}年\u3000流年九星盤").FontSize(11).SemiBold().FontColor(p.Navy);
                        // The grand duke and year breaker directions are passed so the board can
                        // mark them alongside the annual stars.
                        col.Item().PaddingTop(4).Element(e => ToolsPdfCommon.AddNineStarBoard(
                            e, ctx, request.Chart, annual.Board, 78f, annual.GrandDuke, annual.YearBreaker));
                    });
                    row.ConstantItem(14);
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("今年の方位").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(4).Text(
                            $"流年中宮：{annual.CenterStar}・{NineStarBoards.ShortName(annual.CenterStar)}\n" +
                            $"太歳：{annual.GrandDuke.Kanji()}（{annual.GrandDukeStar.Kanji()}）\n" +
                            $"歳破：{annual.YearBreaker.Kanji()}（{annual.YearBreakerStar.Kanji()}）\n" +
                            $"年の五黄：{annual.FiveYellowLabel}\n" +
                            $"活かす方位：{annual.HighlightDirection.Kanji()}（{annual.HighlightStar.Kanji()}）")
                            .LineHeight(1.6f).FontSize(9.6f);
                    });
                });
                ToolsPdfCommon.AddBoardLegend(column, ctx, 6);

                column.Item().PaddingTop(10).Text("節月12か月の流れ").FontSize(11).SemiBold().FontColor(p.Navy);
                // Four fixed columns (40 + 130 + 66 + 44 = 280 points) plus one relative column
                // that takes the remaining width. Cells fill the table left to right, so each
                // month must add exactly five cells or every later row shifts.
                column.Item().PaddingTop(4).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(40);
                        columns.ConstantColumn(130);
                        columns.ConstantColumn(66);
                        columns.ConstantColumn(44);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        // The label count must stay equal to the five column definitions above.
                        foreach (var h in new[] { "節月", "期間（目安）", "月中宮", "五黄", "整える吉方" })
                            header.Cell().Background(p.Navy).Padding(3.5f).Text(h).FontColor(Colors.White).SemiBold().FontSize(8.6f);
                    });
                    // Zebra striping: alt is read before it is incremented, so row 0 gives 0 % 2 =
                    // 0 (white), row 1 gives 1 (Washi), row 2 gives white again.
                    var alt = 0;
                    foreach (var month in calendar.Months)
                    {
                        // The excluded set combines this month's five-yellow direction with the
                        // year's grand duke and year breaker. The yearly pair is the same for
                        // every row; only the five-yellow direction changes per month.
                        var auspicious = FengshuiCalendarBuilder.UsableAuspicious(request.Chart,
                            new[] { month.FiveYellow, annual.GrandDuke, annual.YearBreaker });
                        var background = alt++ % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"{month.Branch}月").FontSize(8.6f).SemiBold();
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"{month.Start:M/d}頃〜{month.End:M/d}頃").FontSize(8.6f);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text($"{month.CenterStar}・{NineStarBoards.ShortName(month.CenterStar)}").FontSize(8.6f).SemiBold();
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text(month.FiveYellowLabel).FontSize(8.6f);
                        // Each usable direction is shown as star = direction, separated by
                        // ideographic spaces. An empty list prints a fixed placeholder so the cell
                        // is never blank.
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(3)
                            .Text(auspicious.Count == 0 ? "なし" : string.Join("\u3000", auspicious.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}")))
                            .FontSize(8.2f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Lays out one month page from the judged direction rows and, if present, the text detail
    /// whose MonthIndex matches this month.
    /// </summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx,
        MonthlyDeepReportPdfRequest request, AnnualBoardInfo annual, MonthBoardInfo month)
    {
        var p = ctx.Palette;
        var rows = MonthlyDeepDirectionJudge.Judge(request.Chart, annual, month);
        // FirstOrDefault takes the first detail with a matching index and yields null when there
        // is none. That null is handled by the check before the detail box.
        var detail = request.Details.FirstOrDefault(d => d.MonthIndex == month.MonthIndex);
        // The verdict filters compare exact label strings, so they only work while these literals
        // match what MonthlyDeepDirectionJudge returns. Rows with any other verdict appear only in
        // the table.
        var adjust = rows.Where(r => r.Verdict == "整える").ToList();
        var avoid = rows.Where(r => r.Verdict == "控える").ToList();

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    $"第{month.MonthIndex}節月\u3000{month.Branch}月",
                    $"{month.Start:yyyy年M月d日}頃 〜 {month.End:yyyy年M月d日}頃\u3000月中宮 {month.CenterStar}・{NineStarBoards.ShortName(month.CenterStar)}");

                column.Item().PaddingTop(8).Row(row =>
                {
                    row.ConstantItem(236).Column(col =>
                        col.Item().Element(e => ToolsPdfCommon.AddNineStarBoard(
                            e, ctx, request.Chart, month.Board, 76f, annual.GrandDuke, annual.YearBreaker)));
                    row.ConstantItem(14);
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("この月に整える方位").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(2).Text(adjust.Count == 0
                            ? "吉方がすべて五黄・太歳・歳破に重なります。"
                            : string.Join("\u3000", adjust.Select(r => $"{r.Star.Kanji()}＝{r.Direction.Kanji()}")))
                            .FontSize(9.8f).LineHeight(1.5f);
                        col.Item().PaddingTop(8).Text("この月に控える方位").FontSize(10.5f).SemiBold().FontColor(p.Enji);
                        col.Item().PaddingTop(2).Text(avoid.Count == 0
                            ? "なし"
                            : string.Join("\u3000", avoid.Select(r => $"{r.Direction.Kanji()}（{r.Reason.Split('。')[0].Replace("の方位", "")}）")))
                            .FontSize(9.8f).LineHeight(1.5f);
                        col.Item().PaddingTop(8).Text(
                            $"五黄の方位\u3000{month.FiveYellowLabel}\n年の太歳\u3000{annual.GrandDuke.Kanji()}／歳破\u3000{annual.YearBreaker.Kanji()}")
                            .FontSize(9.2f).LineHeight(1.5f).FontColor(p.SubInk);
                    });
                });
                ToolsPdfCommon.AddBoardLegend(column, ctx, 3);

                column.Item().PaddingTop(8).Text("八方位の読み（本命卦の游星 × その月の九星）")
                    .FontSize(10.5f).SemiBold().FontColor(p.Navy);
                // The fixed columns total 38 + 78 + 54 + 40 = 210 points, and the last column
                // absorbs the rest. The same five-cells-per-row rule as the year table applies.
                column.Item().PaddingTop(3).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(38);
                        columns.ConstantColumn(78);
                        columns.ConstantColumn(54);
                        columns.ConstantColumn(40);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "方位", "游星（吉凶）", "月の九星", "判定", "読み" })
                            header.Cell().Background(p.Navy).Padding(3).Text(h).FontColor(Colors.White).SemiBold().FontSize(8.4f);
                    });
                    var alt = 0;
                    foreach (var r in rows)
                    {
                        // Same before-increment striping as the year table: the first row is
                        // white.
                        var background = alt++ % 2 == 1 ? p.Washi : "#FFFFFF";
                        // The two named verdicts get navy and the enji colour; any other verdict
                        // falls back to SubInk.
                        var verdictColor = r.Verdict == "整える" ? p.Navy : r.Verdict == "控える" ? p.Enji : p.SubInk;
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                            .Text(r.Direction.Kanji()).FontSize(8.8f).SemiBold();
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                            .Text($"{r.Star.Kanji()}（{r.Star.RankLabel()}）").FontSize(8.4f);
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                            .Text($"{r.MonthStar}・{NineStarBoards.ShortName(r.MonthStar)}").FontSize(8.4f);
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                            .Text(r.Verdict).FontSize(8.8f).SemiBold().FontColor(verdictColor);
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(2.6f)
                            .Text(r.Reason).FontSize(7.8f).FontColor(p.SubInk);
                    }
                });
                // A single check covers both a missing detail and an empty body, so detail is
                // known to be non-null inside this block.
                if (!string.IsNullOrEmpty(detail?.LibraryBody))
                {
                    // ShowEntire makes QuestPDF keep the box in one piece, moving it to a new page
                    // rather than splitting it.
                    column.Item().PaddingTop(8).ShowEntire().Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8).Column(box =>
                    {
                        // A null title falls back to a fixed heading, but the box is still shown
                        // because the body is present.
                        box.Item().Text(detail.LibraryTitle ?? "月の中宮の星と本命卦").FontSize(9.4f).SemiBold().FontColor(p.Enji);
                        box.Item().PaddingTop(2).Text(detail.LibraryBody).FontSize(8.6f).LineHeight(1.5f);
                    });
                }
            });
            // The footer is added separately on each page builder, so every page type has to call
            // it to stay consistent.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
