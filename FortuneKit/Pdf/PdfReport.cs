/*
 * The shared PDF pieces of the report exporters: the palette and design themes, the per-document
 * context (profile, trial flag, font, theme, trial label and watermark), font registration and the
 * page components (page frame, headings, key/value rows, footer, cover, group tables, reading
 * narrative and closing page). Trial documents carry the corner label on every page and the
 * watermark across the page.
 */
using FortuneKit.Application.Operations;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>帳票の配色（紺・金・臙脂・罫線・和紙・墨・薄墨）。</summary>
public sealed record PdfPalette(string Navy, string Gold, string Enji, string Line, string Washi, string Ink, string SubInk);

/// <summary>帳票の意匠。PremiumInnerPages が立つと本文の表を和紙色で縞にする。</summary>
public sealed record ReportDesignTheme(
    string Id, string DisplayName, PdfPalette Palette, string CoverBackground, string PageBackground, bool PremiumInnerPages);

/// <summary>共通の意匠。未知の ID は先頭（紺金）になる。</summary>
public static class ReportDesignThemes
{
    /// <summary>
    /// Both entries leave PremiumInnerPages off and use a white page background, so group tables
    /// are not striped with these themes.
    /// </summary>
    public static IReadOnlyList<ReportDesignTheme> All { get; } =
    [
        new("classic", "紺と金（標準）",
            new PdfPalette("#1F2A44", "#B08D57", "#8E2F3C", "#D8D2C4", "#F6F2E8", "#1A1A1A", "#5A5A5A"), "#1F2A44", "#FFFFFF", false),
        new("sumi", "墨と朱",
            new PdfPalette("#2B2B2B", "#A08C5B", "#B33A2E", "#D9D6D0", "#F4F2EE", "#111111", "#555555"), "#2B2B2B", "#FFFFFF", false),
    ];

    /// <summary>
    /// IDs compare case-insensitively, so "SUMI" picks the second theme; a null or empty id also
    /// returns the first entry.
    /// </summary>
    public static ReportDesignTheme Resolve(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}

/// <summary>1 冊の帳票に共通する情報。</summary>
public sealed record PdfReportContext(
    PractitionerProfile Profile,
    bool IsTrial,
    string FontName,
    ReportDesignTheme Theme,
    string TrialCornerLabel = "体験版",
    string TrialBannerTag = "【体験版】")
{
    /// <summary>
    /// Shortcuts so the components read colours and striping from the theme through the context.
    /// </summary>
    public PdfPalette Palette => Theme.Palette;
    public bool PremiumInnerPages => Theme.PremiumInnerPages;
}

/// <summary>同梱フォントの登録。ファイルが無いときは端末の日本語フォントで組まれる。</summary>
public static class PdfFonts
{
    /// <summary>
    /// Process-wide set of font name and path pairs already registered; it is also the lock object,
    /// so concurrent exports do not register the same file twice.
    /// </summary>
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);

    public static void EnsureRegistered(string fontName, string folder, IEnumerable<string> fileNames)
    {
        lock (Registered)
        {
            foreach (var name in fileNames)
            {
                var path = Path.Combine(folder, name);
                // Missing files are skipped without error, and a pair registered before is not
                // read again; several files can be registered under one font name.
                if (!File.Exists(path) || !Registered.Add(fontName + "|" + path)) continue;
                using var stream = File.OpenRead(path);
                FontManager.RegisterFontWithCustomName(fontName, stream);
            }
        }
    }
}

public static class PdfReportComponents
{
    /// <summary>表紙の文言（道具名・副題・紋・期間・注意書き）。</summary>
    public sealed record ClassicCoverContent(string ToolLabel, string Subtitle, string Emblem, string PeriodLabel, string CaveatLabel);

    /// <summary>A4 縦・余白・地色・既定書体。体験版は右上の表示と透かしを載せる。</summary>
    public static void ConfigurePage(this PageDescriptor page, PdfReportContext ctx)
    {
        // Every page builder here calls this first, so size, margin, colours and default font are
        // set in one place.
        page.Size(PageSizes.A4);
        page.Margin(40);
        page.PageColor(ctx.Theme.PageBackground);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(10).FontColor(ctx.Palette.Ink));
        // Non-trial documents stop here, so only trial pages get the header label and the
        // foreground watermark.
        if (!ctx.IsTrial) return;
        page.Header().AlignRight().Text(ctx.TrialCornerLabel).FontSize(9).Bold().FontColor(ctx.Palette.Enji);
        page.Foreground().AlignMiddle().AlignCenter()
            .Text(ctx.TrialBannerTag + "この帳票は体験版で作成した見本です").FontSize(20).Bold().FontColor("#55B33A2E");
    }

    public static void AddHeading(this ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        column.Item().Text(title).FontSize(18).Bold().FontColor(ctx.Palette.Navy);
        if (!string.IsNullOrWhiteSpace(subtitle))
            column.Item().PaddingTop(2).Text(subtitle).FontSize(9.5f).FontColor(ctx.Palette.SubInk);
        // Gold rule under the heading, leaving 8 points before the following content.
        column.Item().PaddingTop(4).PaddingBottom(8).LineHorizontal(1).LineColor(ctx.Palette.Gold);
    }

    /// <summary>2 列の表に項目名と値を 1 行足す。</summary>
    public static void AddKeyValueRow(this TableDescriptor table, PdfReportContext ctx, string key, string? value)
    {
        // Expects a table with two columns defined; only the key cell gets the washi background,
        // and a null value prints as empty.
        table.Cell().Background(ctx.Palette.Washi).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5)
            .Text(key).FontSize(9.5f).SemiBold().FontColor(ctx.Palette.Navy);
        table.Cell().BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5).Text(value ?? "").FontSize(9.5f);
    }

    /// <summary>屋号・鑑定士名と頁番号。</summary>
    public static void AddFooter(this PageDescriptor page, PdfReportContext ctx)
    {
        page.Footer().BorderTop(0.5f).BorderColor(ctx.Palette.Line).PaddingTop(4).Row(row =>
        {
            // Blank brand or name is skipped so no stray full-width space appears; if both are
            // blank the left cell is empty.
            row.RelativeItem().Text(string.Join("　", new[] { ctx.Profile.Brand, ctx.Profile.PractitionerName }
                .Where(s => !string.IsNullOrWhiteSpace(s)))).FontSize(8).FontColor(ctx.Palette.SubInk);
            // The fixed 80-point cell shows current page over total pages, e.g. 3 / 7.
            row.ConstantItem(80).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(x => x.FontSize(8).FontColor(ctx.Palette.SubInk));
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }

    /// <summary>紺地の表紙。お名前・テーマ・流派と道具名・期間・注意書き。</summary>
    public static void AddClassicCoverPage(
        IDocumentContainer container, PdfReportContext ctx, string customerName, string theme, string ruleSetName, ClassicCoverContent content)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            // ConfigurePage sets the inner-page colour and trial marks first; this call then
            // replaces only the background, so the trial marks remain on the cover.
            page.PageColor(ctx.Theme.CoverBackground);
            page.Content().PaddingTop(90).Column(column =>
            {
                column.Spacing(14);
                column.Item().AlignCenter().Text(content.Emblem).FontSize(54).Bold().FontColor(p.Gold);
                column.Item().AlignCenter().Text(content.ToolLabel).FontSize(26).Bold().FontColor("#FFFFFF");
                column.Item().AlignCenter().Text(content.Subtitle).FontSize(11).FontColor(p.Gold);
                // The honorific is always appended after a full-width space, even when the name is
                // empty.
                column.Item().PaddingTop(40).AlignCenter().Text(customerName + "　様").FontSize(22).Bold().FontColor("#FFFFFF");
                column.Item().AlignCenter().Text(theme).FontSize(12).FontColor("#FFFFFF");
                column.Item().AlignCenter().Text(ruleSetName).FontSize(10).FontColor(p.Washi);
                column.Item().PaddingTop(30).AlignCenter().Text(content.PeriodLabel).FontSize(11).FontColor(p.Washi);
                column.Item().AlignCenter().Text(content.CaveatLabel).FontSize(8.5f).FontColor(p.Washi);
                column.Item().PaddingTop(30).AlignCenter().Text(ctx.Profile.Brand).FontSize(12).FontColor(p.Gold);
            });
        });
    }

    /// <summary>指定グループの命盤行を表にした 1 ページ。該当行が無ければページを足さない。</summary>
    public static void AddGroupTablePage(
        IDocumentContainer container, PdfReportContext ctx, string title, string subtitle,
        IReadOnlyList<ReadingLineDto> lines, params string[] groups)
    {
        // Rows keep their order in lines, not the order of groups; a line matches when its Group
        // equals any given group exactly.
        var rows = lines.Where(l => groups.Contains(l.Group)).ToList();
        // No matching rows means no page, so callers may ask for groups that are absent.
        if (rows.Count == 0) return;
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                column.Item().Table(table =>
                {
                    // The label column is fixed at 110 points; the rest splits 2:3 between value
                    // and note.
                    table.ColumnsDefinition(c => { c.ConstantColumn(110); c.RelativeColumn(2); c.RelativeColumn(3); });
                    table.Header(h =>
                    {
                        foreach (var label in new[] { "項目", "内容", "注記" })
                            h.Cell().Background(p.Navy).Padding(5).Text(label).FontSize(9).Bold().FontColor("#FFFFFF");
                    });
                    var i = 0;
                    foreach (var r in rows)
                    {
                        // Because of short-circuit evaluation, i advances only when striping is
                        // on; rows 0, 1, 2, 3 then get white, washi, white, washi.
                        var bg = ctx.PremiumInnerPages && i++ % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Label).FontSize(9.5f).SemiBold();
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Value).FontSize(9.5f);
                        table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Note).FontSize(8.8f).FontColor(p.SubInk);
                    }
                });
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 鑑定本文を【見出し】ごとに組むページ（長ければ次頁へ続く）。見出し語を渡すと、その順に
    /// 見出しが語を含むセクションだけを載せる。null なら本文の順にすべて載せる。
    /// </summary>
    public static void AddReadingNarrativePages(
        IDocumentContainer container, PdfReportContext ctx, string? readingText, string title, string? subtitle,
        params string[]? headingKeywords)
    {
        // Sections with a blank body are dropped first, so a heading with no text never prints.
        var sections = SplitReadingTextOrdered(readingText).Where(s => !string.IsNullOrWhiteSpace(s.Body)).ToList();
        // With keywords, all sections matching the first keyword come before those matching the
        // next; sections matching none are left out. Distinct keeps a section once at its first
        // match, and also merges sections equal in both label and body.
        if (headingKeywords is { Length: > 0 })
            sections = headingKeywords
                .SelectMany(k => sections.Where(s => s.Label.Contains(k, StringComparison.Ordinal)))
                .Distinct().ToList();
        // Even with no sections left, the page is still added with only the heading and footer.
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                foreach (var (label, body) in sections)
                {
                    // Text before the first heading has an empty label and prints without a
                    // bracketed heading.
                    if (label.Length > 0)
                        column.Item().PaddingTop(10).Text("【" + label + "】").FontSize(12).Bold().FontColor(ctx.Palette.Navy);
                    column.Item().PaddingTop(4).Text(body).FontSize(10).LineHeight(1.6f);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>結びのページ。総論の見出しの本文、鑑定士の連絡先、免責文。</summary>
    public static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string? readingText, string summaryHeading)
    {
        // The first section whose label equals summaryHeading exactly supplies the summary; with
        // no match the default tuple has a null Body, and the summary paragraph is skipped.
        var summary = SplitReadingTextOrdered(readingText).FirstOrDefault(s => s.Label == summaryHeading).Body;
        var profile = ctx.Profile;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "結びに", summaryHeading);
                if (!string.IsNullOrWhiteSpace(summary))
                    column.Item().Text(summary).FontSize(10.5f).LineHeight(1.7f);
                column.Item().PaddingTop(30).Background(ctx.Palette.Washi).Padding(12).Column(card =>
                {
                    // Blank brand, name or contact values are left out of the card.
                    foreach (var line in new[] { profile.Brand, profile.PractitionerName, profile.Contact }.Where(s => !string.IsNullOrWhiteSpace(s)))
                        card.Item().Text(line).FontSize(10.5f).FontColor(ctx.Palette.Navy);
                });
                column.Item().PaddingTop(20).Text(profile.Disclaimer).FontSize(8.5f).FontColor(ctx.Palette.SubInk).LineHeight(1.5f);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 「【見出し】本文」の形の鑑定文を、現れる順に (見出し, 本文) へ分ける。最初の見出しより前の
    /// 文は見出し空のセクションになる。
    /// </summary>
    public static List<(string Label, string Body)> SplitReadingTextOrdered(string? text)
    {
        var result = new List<(string Label, string Body)>();
        string label = "";
        var body = new System.Text.StringBuilder();
        void Flush()
        {
            // A section is recorded when it has a label or a non-blank body, so a heading with
            // nothing under it still yields an entry with an empty body, while blank text before
            // the first heading yields none.
            if (label.Length > 0 || body.ToString().Trim().Length > 0) result.Add((label, body.ToString().Trim()));
            body.Clear();
        }
        // Null text is read as empty and CRLF becomes LF before splitting, so null gives an empty
        // list.
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimStart();
            var close = line.IndexOf('】');
            // Text after 】 on the same line starts the body, so "【総論】良い年" gives label 総論 and first
            // body line 良い年; a heading line with nothing after 】 adds no body line.
            if (line.StartsWith('【') && close > 0)
            {
                Flush();
                label = line[1..close].Trim();
                line = line[(close + 1)..];
                if (line.Trim().Length == 0) continue;
            }
            body.AppendLine(line);
        }
        Flush();
        return result;
    }

    /// <summary>Windows でも使えないファイル名文字を「_」に置き換える。</summary>
    public static string MakeSafeFileName(this string name)
    {
        // The current platform's invalid characters plus the Windows-reserved set, so "A/B:C"
        // becomes "A_B_C" on any platform.
        var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        return string.Concat(name.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch));
    }
}
