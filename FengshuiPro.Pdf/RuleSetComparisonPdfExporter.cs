/*
 * Turns a request holding one client's details and a list of preset entries into a four-page PDF
 * written to disk, then returns the file's path, size, page count and a summary message. Export
 * checks the request, builds one shared report context and adds the pages in a fixed order: cover,
 * comparison table, explanations, closing notice. The first entry is the baseline on every page:
 * the cover names it, the table highlights any cell whose value differs from it, and the
 * explanation page describes it once and then details only the other entries. The page helpers
 * share only the context's palette and the common layout components, and none of them keeps state
 * between calls.
 */
using FengshuiPro.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// Exports a rule-set comparison report for one person. The same birth date
/// and sex is computed with several rule sets — calculation presets — and the
/// resulting lines are laid out side-by-side against the first entry as the
/// baseline, so the reader can see which conclusion depends on which
/// assumption. The exporter just lays the columns out from the passed
/// <see cref="RuleSetComparisonPdfEntry"/> list, whatever they happen to mean.
/// </summary>
public sealed class RuleSetComparisonPdfExporter : IRuleSetComparisonPdfExporter
{
    // Highlight for cells that differ from the baseline.
    private const string DiffHighlight = "#F6DE9E";

    public RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request)
    {
        // Name and output directory go through the shared check before anything is built. An empty
        // entry list is rejected separately because every page below reads entries[0] as the
        // baseline.
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);
        if (request.Entries.Count == 0)
        {
            throw new ArgumentException("At least one rule set entry is required.", nameof(request));
        }

        // The context built from profile, trial flag and theme is passed to every page helper, and
        // its Palette supplies every colour used here except the highlight and white.
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var entries = request.Entries;
        // The baseline is chosen by position only. With entries A, B, C, both B and C are compared
        // against A and never against each other, so reordering the request's list changes which
        // cells get highlighted.
        var baseline = entries[0];

        // Pages appear in the PDF in the order they are added inside this lambda. The closing
        // page's notice embeds the customer name.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, baseline);
            AddComparisonPage(container, ctx, entries, baseline);
            AddExplanationPage(container, ctx, entries, baseline);
            ToolsPdfCommon.AddClosingPage(container, ctx, "ご利用にあたって",
                $"本レポートは、{request.CustomerName} 様の同一の生年月日・性別を複数の流派（計算条件のプリセット）で計算し、違いが生じる項目を並べただけの資料です。流派の優劣を判定・保証するものではなく、前提の違いをご確認いただくための資料としてご活用ください。");
        });

        // A timestamp down to the second tells apart repeated exports for the same customer. The
        // whole name, customer name included, goes through MakeSafeFileName before it is joined to
        // the directory.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_流派比較レポート.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        // The size and page count in the result are read back from the file just written, so they
        // describe what is on disk rather than an estimate.
        document.GeneratePdf(path);

        return new RuleSetComparisonPdfResult(
            path,
            new FileInfo(path).Length,
            PdfPageCounter.Count(path),
            DateTimeOffset.Now,
            $"流派比較レポート（{entries.Count}流派）を作成しました。");
    }

    /// <summary>
    /// Builds a single page with a heading, a key-value summary naming the baseline, a numbered
    /// list of every entry with its four-axis description, and a note box.
    /// </summary>
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        RuleSetComparisonPdfRequest request,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    "流派比較レポート",
                    $"{request.CustomerName} 様　同一の生年月日を{request.Entries.Count}流派で計算した比較資料");

                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The label column is fixed at 120 points and the value column takes the
                        // rest of the width.
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日・性別", request.BirthLine);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較する流派の数", $"{request.Entries.Count} 流派");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較の基準", $"{baseline.DisplayName}（{baseline.Category}）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // No and category get narrow fixed widths. The remaining width is split
                        // 1.2 : 2.6 between name and axis description, so the description gets a
                        // little over twice the name's share.
                        columns.ConstantColumn(26);
                        columns.RelativeColumn(1.2f);
                        columns.ConstantColumn(50);
                        columns.RelativeColumn(2.6f);
                    });
                    table.Header(header =>
                    {
                        // The four header titles must match the four column definitions. QuestPDF
                        // repeats table headers when a table runs onto another page.
                        foreach (var title in new[] { "No", "流派名", "区分", "計算条件（4軸）" })
                        {
                            header.Cell()
                                .Background(p.Navy)
                                .Padding(5)
                                .Text(title).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    // Cells fill the table left to right. Each pass must add exactly four cells,
                    // or every later row shifts by a column.
                    for (var i = 0; i < request.Entries.Count; i++)
                    {
                        var entry = request.Entries[i];
                        // Odd indices get the Washi tint. Rows shown as No 2, 4, 6 are shaded,
                        // while No 1, 3, 5 stay white.
                        var zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text((i + 1).ToString()).FontSize(8.6f);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(entry.DisplayName).FontSize(9f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(entry.Category).FontSize(8.4f).FontColor(p.SubInk);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4)
                            .Text(entry.AxisDescription).FontSize(7.8f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、同じ生年月日と性別を、風水（八宅）の各流派＝計算条件のプリセットで計算し、結果の違いを比べるための資料です。どの流派が優れているかを示すものではなく、各流派が前提とする年境界・男女規則・玄空の作盤法・運の境界の違いをご確認いただくためのものです。")
                    .FontSize(9.6f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Builds one page: a six-column table with one row per entry, in which each result cell is
    /// compared with the baseline row, followed by a note on which axes can move the result.
    /// </summary>
    private static void AddComparisonPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    "比較表　本命卦・東西四命・生気と絶命の方位",
                    $"基準＝{baseline.DisplayName}。基準と異なるセルを淡色でハイライトしています");

                // The 1.3 line height is set as the default text style so it applies to every
                // cell, including headers, without being repeated per cell.
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.35f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(0.8f);
                        columns.RelativeColumn(0.8f);
                        columns.RelativeColumn(0.8f);
                    });
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "流派", "本命卦", "東西四命", "算出の年", "生気", "絶命" })
                        {
                            header.Cell()
                                .Background(p.Navy)
                                .Padding(5)
                                .Text(title).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    // Each row adds one name cell and five compared cells, six in total, to match
                    // the six column definitions.
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        var zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
                            .Text(entry.DisplayName).FontSize(8.8f).SemiBold().FontColor(p.Navy);
                        // C# string inequality is ordinal, so even a difference in spacing or
                        // width variant counts as a difference. The baseline row is compared with
                        // itself and is therefore never highlighted.
                        Cell(table, p, zebra, entry.GuaLabel, entry.GuaLabel != baseline.GuaLabel);
                        Cell(table, p, zebra, entry.GroupLabel, entry.GroupLabel != baseline.GroupLabel);
                        // The year is compared as a value before the 年 suffix is added for
                        // display. For example, 1990 against a baseline of 1989 is highlighted as
                        // 1990年.
                        Cell(table, p, zebra, $"{entry.EffectiveYear}年", entry.EffectiveYear != baseline.EffectiveYear);
                        Cell(table, p, zebra, entry.BestDirection, entry.BestDirection != baseline.BestDirection);
                        Cell(table, p, zebra, entry.WorstDirection, entry.WorstDirection != baseline.WorstDirection);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ 年境界を旧正月にする流派では、1月下旬〜2月上旬の生まれで本命卦の算出に使う年が標準（立春境界）と異なることがあります。男公式を両性に適用する流派では、女性の本命卦が標準と異なります。玄空の作盤法と運の境界は、本命卦そのものには影響しません。")
                    .FontSize(8.4f).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Builds one page that opens with the baseline's axis description, then gives a titled block
    /// for each other entry with its axes, difference memo and four auspicious directions, and ends
    /// with a shared note box.
    /// </summary>
    private static void AddExplanationPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    "流派差の解説",
                    "どの計算条件の違いが、各流派の結果の違いを生んでいるか");

                column.Item().PaddingTop(4)
                    .Text($"基準（{baseline.DisplayName}）：{baseline.AxisDescription}")
                    .FontSize(9.4f).LineHeight(1.6f).FontColor(p.SubInk);

                // The baseline is skipped here because the line above already describes it. With a
                // single entry, only that line and the closing box appear.
                foreach (var entry in entries.Skip(1))
                {
                    // ShowEntire keeps each entry's block together on one page instead of
                    // splitting it across a page break.
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Row(row =>
                        {
                            // A 5-point Enji bar and an 8-point empty spacer sit before the title,
                            // which takes the remaining width.
                            row.ConstantItem(5).Background(p.Enji);
                            row.ConstantItem(8);
                            row.RelativeItem()
                                .Text($"{entry.DisplayName}（{entry.Category}）")
                                .FontSize(10.5f).Bold().FontColor(p.Navy);
                        });
                        block.Item().PaddingTop(4)
                            .Text(entry.AxisDescription)
                            .FontSize(9.2f).LineHeight(1.6f).FontColor(p.Ink);
                        block.Item().PaddingTop(3)
                            .Text($"基準との差分　{entry.DifferenceMemo}")
                            .FontSize(8.6f).FontColor(p.SubInk);
                        block.Item().PaddingTop(2)
                            .Text($"四吉方　{entry.FourAuspicious}")
                            .FontSize(8.6f).FontColor(p.SubInk);
                    });
                }

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text("設定軸（本命卦の年境界・男女規則・玄空の作盤法・運の境界）はすべての流派で共通で、選ぶ値が異なるために結果が変わります。")
                    .FontSize(8.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// A differing cell always gets DiffHighlight with Enji text, overriding the zebra stripe. Any
    /// other cell keeps its stripe with Ink text. The padding and bottom border match the name cell
    /// in AddComparisonPage, so every cell in a row has the same inset and rule.
    /// </summary>
    private static void Cell(TableDescriptor table, PdfPalette p, string zebraBg, string value, bool isDiff)
    {
        var bg = isDiff ? DiffHighlight : zebraBg;
        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
            .Text(value).FontSize(8.6f).FontColor(isDiff ? p.Enji : p.Ink);
    }
}
