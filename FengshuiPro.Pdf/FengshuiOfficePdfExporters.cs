/*
 * Builds and saves two customer PDFs, each on a single page template: a mail reading whose draft
 * body is split into labelled sections, and a monthly follow-up letter with year and month
 * directions and a table of upcoming events. Both exporters run in the same order. They validate
 * the customer name and output directory, build a report context from profile, trial flag and
 * theme id, and lay out the document with QuestPDF. Then they write it to a timestamped file and
 * read that file back for its page count and byte size.
 */
using FengshuiPro.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// メール鑑定本文 PDF。
/// </summary>
public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    /// <inheritdoc />
    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        // The draft is checked after the shared validation, so an empty or whitespace-only draft
        // stops the export before any file is written.
        if (string.IsNullOrWhiteSpace(request.DraftBody))
        {
            throw new ArgumentException(
                "Draft body is required (先に「ドラフトを生成」してください).",
                nameof(request));
        }

        PdfReportContext ctx = ToolsPdfCommon.CreateContext(
            request.Profile,
            request.IsTrial,
            request.DesignThemeId);

        // 【見出し】本文をセクションに分ける
        System.Collections.Generic.List<(string Label, string Body)> sections =
            PdfReportComponents.SplitReadingTextOrdered(request.DraftBody)
                .Where(static s => !string.IsNullOrWhiteSpace(s.Body))
                .ToList();

        // Sections with an empty or whitespace body were filtered out above, so no label prints
        // without text beneath it; the filter keeps the order returned by the split.
        Document document = Document.Create(container =>
        {
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);

                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(
                        column,
                        ctx,
                        "メール鑑定",
                        $"{request.CustomerName} 様　テーマ：{request.CategoryLabel}　（目標 {request.TargetChars}字）");

                    column.Item().PaddingTop(10)
                        .Text(request.Greeting).FontSize(9.8f).LineHeight(1.5f);

                    // Each surviving section becomes a bold bracketed label in Enji followed by
                    // its body in Ink. Greeting and closing sit outside the loop, so they still
                    // print when no section survives.
                    foreach ((string label, string body) in sections)
                    {
                        column.Item().PaddingTop(9)
                            .Text("【" + label + "】").FontSize(10.5f).Bold()
                            .FontColor(ctx.Palette.Enji);
                        column.Item().PaddingTop(2)
                            .Text(body).FontSize(9.8f).LineHeight(1.52f)
                            .FontColor(ctx.Palette.Ink);
                    }

                    column.Item().PaddingTop(10)
                        .Text(request.Closing).FontSize(9.8f).LineHeight(1.5f);

                    column.Item().PaddingTop(8)
                        .Text(request.Disclaimer)
                        .FontSize(8.2f).LineHeight(1.45f)
                        .FontColor(ctx.Palette.SubInk);
                });

                PdfReportComponents.AddFooter(page, ctx);
            });
        });

        // Customer name and category label are request text, so the whole name goes through
        // MakeSafeFileName before being joined to the directory.
        string fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_メール鑑定_{request.CategoryLabel}.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);

        document.GeneratePdf(outputPath);

        // Page count and size are read from the file just written, so they must come after
        // GeneratePdf.
        int pages = PdfPageCounter.Count(outputPath);
        long size = new FileInfo(outputPath).Length;

        // The reported length is the draft's string Length in UTF-16 code units. The creation time
        // is read again here, separately from the file-name timestamp.
        return new MailReadingPdfResult(
            outputPath,
            size,
            pages,
            request.DraftBody.Length,
            DateTimeOffset.Now,
            $"メール鑑定PDF（{request.CategoryLabel}・{pages}頁）を作成しました。");
    }
}

/// <summary>
/// フォローレター「今月のお便り」PDF（今年・今月の方位と転機のご案内）。
/// </summary>
public sealed class FollowUpLetterPdfExporter : IFollowUpLetterPdfExporter
{
    /// <inheritdoc />
    public FollowUpLetterPdfResult Export(FollowUpLetterPdfRequest request)
    {
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);

        PdfReportContext ctx = ToolsPdfCommon.CreateContext(
            request.Profile,
            request.IsTrial,
            request.DesignThemeId);
        // The palette is kept in a local because the box, table and notes below use its colours
        // many times.
        PdfPalette pal = ctx.Palette;

        Document document = Document.Create(container =>
        {
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);

                page.Content().Column(column =>
                {
                    // The "yyyy年M月" format prints the month without a leading zero. This reading
                    // of DateTime.Now is separate from the one used in the file name below.
                    PdfReportComponents.AddHeading(
                        column,
                        ctx,
                        "今月のお便り",
                        $"{request.CustomerName} 様　{DateTime.Now:yyyy年M月}");

                    column.Item().PaddingTop(12)
                        .Text(request.Greeting).FontSize(10.2f).LineHeight(1.55f);

                    // 【見出し】今年・今月の方位（和紙の枠）
                    column.Item().PaddingTop(14).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "今年・今月の方位"));
                    // Inside a washi-tinted box with a one-point Line border, the year comes first
                    // and then the month. Each has a label line in Ink followed by its directions
                    // in SubInk.
                    column.Item().PaddingTop(6)
                        .Background(pal.Washi)
                        .Border(1).BorderColor(pal.Line)
                        .Padding(10)
                        .Column(box =>
                        {
                            box.Item().Text("今年　" + request.ThisYearLabel)
                                .FontSize(10.2f).FontColor(pal.Ink).LineHeight(1.5f);
                            box.Item().PaddingTop(2)
                                .Text(request.ThisYearDirections)
                                .FontSize(9.6f).FontColor(pal.SubInk).LineHeight(1.5f);

                            box.Item().PaddingTop(5)
                                .Text("今月　" + request.ThisMonthLabel)
                                .FontSize(10.2f).FontColor(pal.Ink).LineHeight(1.5f);
                            box.Item().PaddingTop(2)
                                .Text(request.ThisMonthDirections)
                                .FontSize(9.6f).FontColor(pal.SubInk).LineHeight(1.5f);
                        });

                    // 【見出し】転機のご案内
                    column.Item().PaddingTop(14).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "転機のご案内"));
                    // With no events, a fixed note replaces both the table and the footnote after
                    // it, so the letter never shows an empty table.
                    if (request.UpcomingEvents.Count == 0)
                    {
                        column.Item().PaddingTop(6)
                            .Text("今のところ、今月〜数か月以内に流年・三元九運の切替わりや誕生日は見つかりませんでした。落ち着いてお過ごしいただける時期です。")
                            .FontSize(10).LineHeight(1.55f).FontColor(pal.SubInk);
                    }
                    else
                    {
                        column.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Date and kind get fixed widths of 76 and 86 points; the title
                                // column takes whatever width remains.
                                columns.ConstantColumn(76);
                                columns.ConstantColumn(86);
                                columns.RelativeColumn();
                            });

                            // A QuestPDF table header is repeated at the top of each page when the
                            // table breaks across pages.
                            table.Header(header =>
                            {
                                foreach (string h in new[] { "時期", "区分", "内容" })
                                {
                                    header.Cell().Background(pal.Navy).Padding(4)
                                        .Text(h).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                                }
                            });

                            for (int i = 0; i < request.UpcomingEvents.Count; i++)
                            {
                                FollowUpEvent ev = request.UpcomingEvents[i];
                                // Rows alternate by index: index 0 is white, index 1 is
                                // washi-tinted, index 2 is white again, and so on.
                                string rowBg = i % 2 == 1 ? pal.Washi : "#FFFFFF";

                                // The local Cell function captures this row's rowBg, so all three
                                // cells of one event share its background and bottom rule.
                                IContainer Cell(IContainer c) => c
                                    .Background(rowBg)
                                    .BorderBottom(0.6f).BorderColor(pal.Line)
                                    .Padding(4);

                                // Dates show month and day without a year, e.g. "3月5日頃".
                                table.Cell().Element(Cell).Text($"{ev.Date:M月d日}頃").FontSize(9);
                                table.Cell().Element(Cell).Text(ev.Kind).FontSize(9).SemiBold().FontColor(pal.Navy);
                                table.Cell().Element(Cell).Text(ev.Title).FontSize(9);
                            }
                        });

                        column.Item().PaddingTop(6)
                            .Text("※ 切替わりの時期のみをお知らせするもので、吉凶を断定するものではありません。詳しくは改めての鑑定でご案内いたします。")
                            .FontSize(8.4f).FontColor(pal.SubInk);
                    }

                    column.Item().PaddingTop(16)
                        .Text(request.Closing).FontSize(10.2f).LineHeight(1.55f);
                    column.Item().PaddingTop(10)
                        .Text(request.Disclaimer)
                        .FontSize(8.2f).LineHeight(1.45f).FontColor(pal.SubInk);
                });

                PdfReportComponents.AddFooter(page, ctx);
            });
        });

        // Unlike the mail reading, this name carries no category, only the customer and the
        // timestamp.
        string fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_今月のお便り.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);

        document.GeneratePdf(outputPath);

        int pages = PdfPageCounter.Count(outputPath);
        long size = new FileInfo(outputPath).Length;

        return new FollowUpLetterPdfResult(
            outputPath,
            size,
            pages,
            DateTimeOffset.Now,
            $"フォローレター「今月のお便り」を作成しました（{request.CustomerName} 様・{pages}頁）。");
    }
}
