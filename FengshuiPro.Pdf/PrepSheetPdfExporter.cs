/*
 * Turns a day's booking list into one PDF written to the requested output directory, and returns
 * the file path, size, page count and a summary message. Export builds a shared report context
 * from the profile, trial flag and design theme, then passes it to every page builder so that
 * palette and page setup stay the same throughout. Each booking becomes its own page, and
 * AddCompactRow supplies the two-column key/value rows used in the tables. The file is written
 * before its pages are counted, because the count is read back from the finished PDF.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>当日（予約一覧）からの鑑定準備PDF（ライセンスキー有効化・試用版で共通）。</summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        // The output directory is checked before the context or document is built.
        ToolsPdfCommon.Validate("鑑定準備シート", request.OutputDirectory);
        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);

        var document = Document.Create(container =>
        {
            // The early return inside the lambda skips the booking loop, so a day with no bookings
            // produces exactly one notice page.
            if (request.Appointments.Count == 0)
            {
                AddEmptyDayPage(container, ctx, request.TargetDate);
                return;
            }
            // The order uses the absolute instant of each DateTimeOffset. OrderBy is stable, so
            // bookings at the same instant keep the order they came in.
            foreach (var a in request.Appointments.OrderBy(a => a.ScheduledAt))
                AddAppointmentPage(container, ctx, request.TargetDate, a);
        });

        // The target date begins the file name, and the current local clock time is added so that
        // exports for the same target date are told apart by when they were made.
        var safeName = PdfReportComponents.MakeSafeFileName(
            $"{request.TargetDate:yyyyMMdd}_{DateTime.Now:HHmmss}_鑑定準備シート.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, safeName);
        document.GeneratePdf(outputPath);
        // Pages are counted from the written file rather than taken from the number of bookings. A
        // booking page whose content overflows spans several physical pages, and an empty day
        // yields one page for zero bookings.
        var pages = PdfPageCounter.Count(outputPath);
        return new PrepSheetPdfResult(
            outputPath, new FileInfo(outputPath).Length, pages, DateTimeOffset.Now,
            $"{request.TargetDate:yyyy年M月d日}の鑑定準備シートを作成しました（予約 {request.Appointments.Count} 件・{pages}頁）。");
    }

    /// <summary>
    /// Indexing by (int)DayOfWeek runs from Sunday as 0 to Saturday as 6, so Weekdays must hold
    /// seven labels starting with Sunday.
    /// </summary>
    private static string DateLabel(DateOnly d)
        => $"{d:yyyy年M月d日}（{ToolsPdfCommon.Weekdays[(int)d.DayOfWeek]}）";

    private static void AddEmptyDayPage(IDocumentContainer container, PdfReportContext ctx, DateOnly targetDate)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "鑑定準備シート", DateLabel(targetDate));
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14)
                    .Text("本日の鑑定予定はありません。").FontSize(11).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddAppointmentPage(IDocumentContainer container, PdfReportContext ctx,
        DateOnly targetDate, PrepSheetAppointmentInput a)
    {
        var p = ctx.Palette;
        // One container page is created per booking. QuestPDF can still break its content across
        // several printed pages.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // ---------- 見出し＋お客様情報 ----------
                PdfReportComponents.AddHeading(column, ctx, "鑑定準備シート",
                    $"{DateLabel(targetDate)}　{a.ScheduledAt.LocalDateTime:HH:mm}〜");

                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(90);
                        columns.RelativeColumn();
                    });
                    AddCompactRow(table, ctx, "お名前", $"{a.CustomerName} 様");
                    AddCompactRow(table, ctx, "時刻", $"{a.ScheduledAt.LocalDateTime:HH:mm}");
                    // Blank or whitespace-only menu and memo values print as a dash, so the row
                    // stays visible instead of collapsing.
                    AddCompactRow(table, ctx, "メニュー", string.IsNullOrWhiteSpace(a.Theme) ? "—" : a.Theme);
                    AddCompactRow(table, ctx, "予約メモ", string.IsNullOrWhiteSpace(a.Memo) ? "—" : a.Memo);
                });

                // The chart sections need both the chart and the snapshot. If either one is
                // missing, the page shows only the booking table, this notice and the memo box.
                // The supplied UnmatchedReason is preferred over the default text.
                if (a.Chart is null || a.Snapshot is null)
                {
                    column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                        .Text(a.UnmatchedReason ?? "この方は命盤が未登録（顧客DBに氏名が一致する登録がありません）のため、予約情報のみを表示しています。")
                        .FontSize(9.8f).LineHeight(1.5f).FontColor(p.SubInk);
                }
                else
                {
                    var chart = a.Chart;
                    var snap = a.Snapshot;

                    // ---------- 命盤サマリー（ライブ コックピットと同じ要約） ----------
                    column.Item().PaddingTop(10).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "命盤サマリー（ライブ鑑定コックピットと同じ要約）", 11));
                    column.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(90);
                            columns.RelativeColumn();
                        });
                        AddCompactRow(table, ctx, "本命卦", ToolsPdfCommon.GuaLabel(chart) + "・五行 " + chart.Gua.Element.Kanji());
                        AddCompactRow(table, ctx, "四吉方", ToolsPdfCommon.AuspiciousText(chart.BaZhai.FourAuspicious));
                        AddCompactRow(table, ctx, "四凶方", string.Join("\u3000", chart.BaZhai.FourInauspicious
                            .Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}")));
                        AddCompactRow(table, ctx, "今年", $"{snap.FengshuiYear}年\u3000中宮{snap.Annual.CenterStar}・{NineStarBoards.ShortName(snap.Annual.CenterStar)}／太歳{snap.Annual.GrandDuke.Kanji()}・歳破{snap.Annual.YearBreaker.Kanji()}・五黄{snap.Annual.FiveYellowLabel}");
                        AddCompactRow(table, ctx, "今月", $"{snap.Month.Title}\u3000月中宮{snap.Month.CenterStar}・{NineStarBoards.ShortName(snap.Month.CenterStar)}／五黄{snap.Month.FiveYellowLabel}");
                        AddCompactRow(table, ctx, "三元九運", $"{snap.Period}運");
                        // When the day mark is the middle-dot placeholder, Note is left out and a
                        // fixed no-remarks text follows the branch. Any other mark prints the
                        // mark, the branch and the note.
                        AddCompactRow(table, ctx, "当日の日の印", snap.Today.Mark == "・" ? $"{snap.Today.Branch}の日\u3000特記なし" : $"{snap.Today.Mark}\u3000{snap.Today.Branch}の日\u3000{snap.Today.Note}");
                    });

                    column.Item().PaddingTop(10).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "前回鑑定の要点", 11));
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                        .Column(inner =>
                        {
                            // A null summary is read as no earlier reading on record and prints
                            // the first-visit message. The cockpit note line below appears only
                            // when its own summary is present.
                            inner.Item().Text(a.LastReadingSummary is null
                                ? "前回の鑑定履歴は見つかりませんでした（初回の可能性があります）。"
                                : "前回鑑定：" + a.LastReadingSummary)
                                .FontSize(9.4f).FontColor(p.Ink);
                            if (a.LastCockpitNoteSummary is not null)
                                inner.Item().PaddingTop(3).Text("直近の鑑定メモ：" + a.LastCockpitNoteSummary)
                                    .FontSize(9).FontColor(p.SubInk).LineHeight(1.4f);
                        });

                    column.Item().PaddingTop(10).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "直近の転機（3件まで）", 11));
                    if (a.RecentChanges.Count == 0)
                    {
                        column.Item().PaddingTop(4).Text("この期間に流年・三元九運の切替わりはありません。")
                            .FontSize(9.4f).FontColor(p.SubInk);
                    }
                    else
                    {
                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(76);
                                columns.ConstantColumn(86);
                                columns.RelativeColumn();
                            });
                            // Every entry in RecentChanges is rendered, because the loop sets no
                            // limit. How many rows appear therefore depends on the list supplied.
                            // Each change adds exactly three cells, which fill one row of the
                            // three-column table, so the rows stay aligned.
                            foreach (var change in a.RecentChanges)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(2.5f)
                                    .Text($"{change.Date:yyyy/M/d}頃").FontSize(8.4f);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(2.5f)
                                    .Text(change.Kind).FontSize(8.4f).SemiBold().FontColor(p.Navy);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(2.5f)
                                    .Text(change.Title + (change.IsUpcoming ? "（予定）" : "")).FontSize(8.4f);
                            }
                        });
                    }
                }

                column.Item().PaddingTop(10).Element(e => OfficePdfCommon.SectionTitle(e, ctx, "当日の話題メモ", 11));
                // The empty text in a fixed-height bordered box leaves a blank area for
                // handwritten notes. It appears on every booking page, including pages without a
                // chart.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(90).Padding(8).Text("")
                    .FontSize(10);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Each call adds two cells, a shaded key and a plain value. It depends on the table having
    /// exactly two columns, so that every call forms one complete row.
    /// </summary>
    private static void AddCompactRow(TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        table.Cell().Background(ctx.Palette.Washi).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(4)
            .Text(key).FontSize(9.4f).SemiBold();
        table.Cell().BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(4)
            .Text(value).FontSize(9.4f);
    }
}
