/*
 * Builds a repeat-client PDF from a chart and two dates, then writes it to disk. Export validates
 * the request, creates the shared report context, and has FengshuiDiffBuilder compute the change
 * data with the injected engine. The page helpers then add the sections in document order:
 * overview, past changes, upcoming changes and closing notes. The helpers only lay out the
 * prepared data, and all of them draw with the context's page settings and palette. Once the file
 * is written, its size and page count are read back to fill the result.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// リピーター差分レポート。
/// 前回の鑑定日から今日までの流年・三元九運の切替わりと、今後の切替わり予定を時系列で並べ、
/// 前回と今回の状態を 1 枚目に収める。本命卦本体（一生不変・再計算不要）は扱わない。
/// </summary>
public sealed class FengshuiDiffPdfExporter : IFengshuiDiffPdfExporter
{
    /// <summary>
    /// The engine is only handed to FengshuiDiffBuilder.Build, so the exporter itself performs no
    /// calculation.
    /// </summary>
    private readonly IFengshuiCalculationEngine engine;
    public FengshuiDiffPdfExporter(IFengshuiCalculationEngine engine) => this.engine = engine;

    public FengshuiDiffPdfResult Export(FengshuiDiffPdfRequest request)
    {
        // Validation runs first, before any data is built or any file is created.
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // HasPriorReading is passed to the builder, and the page texts below also branch on it, so
        // a request without a prior reading is worded as a first reading based on today.
        var data = FengshuiDiffBuilder.Build(request.Chart, this.engine, request.FromDate, request.ToDate, request.HasPriorReading);

        var document = Document.Create(container =>
        {
            AddOverviewPage(container, ctx, request, data);
            // Each AddEventsPage call adds its section even when its list is empty, so the
            // document always has all four sections.
            AddEventsPage(container, ctx, "前回の鑑定から今日までの切替わり",
                request.HasPriorReading
                    ? $"{data.FromDate:yyyy年M月d日}（前回鑑定）〜 {data.ToDate:yyyy年M月d日}"
                    : "前回の鑑定日が指定されていないため、今日を基準にした初回として扱っています",
                data.SinceLast,
                request.HasPriorReading
                    ? "前回の鑑定日から今日までに、流年・三元九運の切替わりはありませんでした。"
                    : "前回の鑑定日が指定されていないため、前回からの切替わりはありません。");
            // The subtitle and heading name a 24-month window, but the builder decides which
            // events fall inside it; this text only labels them.
            AddEventsPage(container, ctx, "今後24か月の切替わり予定",
                $"{data.ToDate:yyyy年M月d日}以降に迎える流年・三元九運の切替わり",
                data.Upcoming,
                "この期間に、流年・三元九運の切替わりはありません。");
            ToolsPdfCommon.AddClosingPage(container, ctx, "ご利用にあたって",
                "本命卦は生年と性別で定まり、時が経っても変わりません。この資料は、前回の鑑定からの"
                + "「時の流れによる切替わり」だけを抜き出したものです。年の切替わりは立春の目安日"
                + "（2月4日頃）で扱っており、実際の節入りは年により前後1日ほどずれることがあります。"
                + "風水の枠内の目安であり、将来の結果を保証するものではありません。");
        });

        // The whole name, including the customer name, goes through MakeSafeFileName. The
        // timestamp to the second keeps exports for the same customer apart when they are made in
        // different seconds.
        var safeName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_リピーター差分.pdf");
        var filePath = Path.Combine(request.OutputDirectory, safeName);
        // The file must exist before FileInfo and PdfPageCounter read it below, so this call has
        // to come before them.
        document.GeneratePdf(filePath);

        var fileInfo = new FileInfo(filePath);
        // The page count is read from the written file rather than assumed, because an event table
        // can run over more than one page.
        var pages = PdfPageCounter.Count(filePath);
        // For example, 3 past changes and 2 upcoming ones give a total of 5, which goes into both
        // the result and the message.
        var total = data.SinceLast.Count + data.Upcoming.Count;
        return new FengshuiDiffPdfResult(
            filePath,
            fileInfo.Length,
            pages,
            total,
            DateTimeOffset.Now,
            $"リピーター差分レポートを作成しました。切替わり {total} 件（前回から {data.SinceLast.Count}・今後 {data.Upcoming.Count}）。");
    }

    /// <summary>
    /// Lays out the first page: a two-column key/value table, a boxed before-and-after state pair,
    /// and the xuankong line. All of these strings come ready-made from the builder data.
    /// </summary>
    private static void AddOverviewPage(
        IDocumentContainer container, PdfReportContext ctx, FengshuiDiffPdfRequest request, FengshuiDiffData data)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "リピーター差分レポート",
                    "前回の鑑定から変わった「時の流れ」だけをまとめた資料");

                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本命卦", ToolsPdfCommon.GuaLabel(request.Chart) + "（変わりません）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定日",
                        request.HasPriorReading ? data.FromDate.ToString("yyyy年M月d日") : "指定なし（今日を基準にした初回）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今回（基準日）", data.ToDate.ToString("yyyy年M月d日"));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "切替わり",
                        $"前回から今日まで {data.SinceLast.Count} 件／今後24か月 {data.Upcoming.Count} 件");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(16).Text("前回と今回の状態")
                    .FontSize(12).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    // Without a prior reading, the from-state is labelled as the base date instead
                    // of the previous reading.
                    box.Item().Text((request.HasPriorReading ? "前回　" : "基準日　") + data.FromStateLine)
                        .FontSize(10).LineHeight(1.6f);
                    box.Item().PaddingTop(6).Text("今回　" + data.ToStateLine)
                        .FontSize(10).LineHeight(1.6f);
                });

                column.Item().PaddingTop(12).Text(data.XuankongLine)
                    .FontSize(9.8f).LineHeight(1.55f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Renders one section: a heading, then either the empty message or a three-column table of
    /// date, category, and title with detail. The table header repeats on each page the table
    /// spans.
    /// </summary>
    private static void AddEventsPage(IDocumentContainer container, PdfReportContext ctx, string title, string subtitle,
        IReadOnlyList<FengshuiChangeEvent> events, string emptyMessage)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                if (events.Count == 0)
                {
                    // The early return skips the table entirely, so an empty list shows only the
                    // heading and this message.
                    column.Item().PaddingTop(14).Text(emptyMessage).FontSize(10.5f).LineHeight(1.6f);
                    return;
                }
                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(92);
                        columns.ConstantColumn(96);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var text in new[] { "切替わりの日", "区分", "内容" })
                        {
                            header.Cell().Background(p.Navy).Padding(5).Text(text)
                                .FontSize(9.5f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    var index = 0;
                    foreach (var e in events)
                    {
                        // Because of the short-circuit, index advances only when PremiumInnerPages
                        // is true. Rows 0, 1 and 2 then get white, washi and white; without
                        // premium, every row is white.
                        var bg = ctx.PremiumInnerPages && index++ % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Dates carry 頃 because year changes use an approximate Lichun day, as the
                        // closing page explains.
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text($"{e.Date:yyyy年M月d日}頃")
                            .FontSize(9.4f).SemiBold();
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                            .Text(e.Category).FontSize(9).FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Column(col =>
                        {
                            col.Item().Text(e.Title).FontSize(9.8f).SemiBold();
                            col.Item().PaddingTop(2).Text(e.Detail).FontSize(8.8f).LineHeight(1.45f);
                        });
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
