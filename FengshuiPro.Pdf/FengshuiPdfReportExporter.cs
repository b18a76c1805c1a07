/*
 * Turns one reading request into a multi-page feng shui report, either written as a PDF file or
 * rendered as PNG page images for preview. Both entry points check the request, register the
 * bundled fonts, build a shared page context and then call BuildDocument, which picks one edition
 * builder. The standard and lifetime editions are put together from lists of keyed chapter
 * descriptors, reordered by the layout settings read from the optional store on every call. The
 * other editions use a fixed page order. Each page helper draws from the request's summary lines,
 * chart SVGs and reading text, and drops its page when that data is empty.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FengshuiPro.Application.Operations;

namespace FengshuiPro.Pdf;

/// <summary>風水プレミアム帳票。標準版・要約版・八宅方位・年運・相性・一生鑑定書をPDFまたはページ画像で作成する。</summary>
public sealed class FengshuiPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// Fonts are registered under this name before every export or preview, and the page context
    /// refers to it, so both places must use the same constant.
    /// </summary>
    private const string FontName = "FengshuiMincho";

    /// <summary>
    /// プレミアム版フラグ。風水 PRO はプレミアム専用のため、通常の帳票ビルドでは常に true になる。
    /// 一生鑑定書の深読み文庫（PremiumText）は課金ゲートを持たないので常に描かれる。
    /// </summary>
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Heading for the closing page in every edition except compatibility, which passes its own
    /// heading.
    /// </summary>
    private const string SummaryHeading = "本命卦の総論";

    /// <summary>
    /// A lifetime report is not a separate kind: it is a Bazhai request whose theme equals this
    /// exact string. Any other theme on a Bazhai request gives the ordinary direction edition.
    /// </summary>
    private static bool IsLifetime(ReportExportRequest request) =>
        request.Kind == ReportExportKind.Bazhai && request.Theme == "一生鑑定";

    /// <summary>章の並び替えマスターを読み出す窓口（無ければ従来どおり）。</summary>
    private readonly FengshuiPro.Application.Operations.IReportLayoutStore? _layoutStore;

    /// <summary>
    /// The store is optional. Without it, LoadLayoutSettings returns null and the standard and
    /// lifetime editions keep the chapter order of their descriptor lists, with no practitioner
    /// page.
    /// </summary>
    public FengshuiPdfReportExporter(FengshuiPro.Application.Operations.IReportLayoutStore? layoutStore = null) =>
        _layoutStore = layoutStore;

    /// <summary>最新の並び替え設定を読む（窓口なしなら null＝従来の並び）。</summary>
    private ReportLayoutSettings? LoadLayoutSettings()
    {
        // Called again on every export and preview, so changes to the stored layout apply to the
        // next report without rebuilding the exporter.
        return _layoutStore?.Load();
    }
    /// <summary>
    /// All work runs on the calling thread, and a completed task is returned. The result carries
    /// the written path, the file size in bytes, the finish time and a message naming the edition.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(
        ReportExportRequest request,
        CancellationToken cancellationToken = default)
    {
        // Both fields are checked before any directory, font or file work, so a rejected request
        // leaves nothing on disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Cancellation is checked only here. Once document building starts, the token is not
        // consulted again.
        cancellationToken.ThrowIfCancellationRequested();

        var lifetime = IsLifetime(request);
        // Creates the whole output path if it is missing, and does nothing if it already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // The same lifetime test as BuildDocument, so the file name and message always match the
        // document that is built. Unknown kinds fall back to the standard name, just as they fall
        // back to the standard builder.
        var kindName = lifetime
            ? "一生鑑定書"
            : request.Kind switch
            {
                ReportExportKind.Summary => "要約版鑑定書",
                ReportExportKind.Bazhai => "八宅方位鑑定書",
                ReportExportKind.AnnualFortune => "年運レポート",
                ReportExportKind.Compatibility => "相性鑑定書",
                _ => "標準版鑑定書"
            };
        // The name joins customer name, local timestamp to the second and edition name, for
        // example Name_20240102_030405_相性鑑定書.pdf, and is then passed through MakeSafeFileName
        // before being joined to the output folder.
        var safeName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{kindName}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, safeName);

        // The fonts must be registered before any text is laid out. They are loaded from
        // resources/fonts under the application base directory.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // The request's profile is used if present, otherwise the default branding profile. The
        // trial flag, the trial labels and the design theme resolved from the request's theme id
        // go to every page helper through this one context.
        var ctx = new PdfReportContext(
            request.Profile ?? FengshuiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            FengshuiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialCornerLabel: "体験版　SAMPLE",
            TrialBannerTag: "【体験版・SAMPLE】 ");

        // The layout settings are read once here and passed down, so one document never mixes two
        // reads of the store.
        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        // The whole document is laid out and written in this single call. The file length is read
        // afterwards from disk.
        document.GeneratePdf(filePath);

        var size = new FileInfo(filePath).Length;
        return Task.FromResult(
            new ReportExportResultDto(filePath, size, DateTimeOffset.Now, $"{kindName}（PDF）を作成しました。"));
    }

    /// <summary>
    /// Dispatch order matters: the lifetime test runs before the kind switch, because lifetime
    /// requests also have the Bazhai kind. Only the standard and lifetime builders receive layout
    /// settings.
    /// </summary>
    private static Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings) =>
        IsLifetime(request) ? BuildLifetime(request, ctx, layoutSettings) : request.Kind switch
        {
            ReportExportKind.Summary => BuildSummary(request, ctx),
            ReportExportKind.Bazhai => BuildBazhai(request, ctx),
            ReportExportKind.AnnualFortune => BuildAnnualFortune(request, ctx),
            ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
            _ => BuildStandard(request, ctx, layoutSettings)
        };

    /// <summary>
    /// Builds the same document as ExportAsync, but returns one PNG byte array per page and writes
    /// no file. It does not check the output directory.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(
        ReportExportRequest request,
        CancellationToken cancellationToken = default)
    {
        // Only the customer name is required here, because no file path is built.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        cancellationToken.ThrowIfCancellationRequested();

        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        var ctx = new PdfReportContext(
            request.Profile ?? FengshuiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            FengshuiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialCornerLabel: "体験版　SAMPLE",
            TrialBannerTag: "【体験版・SAMPLE】 ");

        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        // At 150 DPI, each inch of page becomes 150 pixels in the PNG.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High
        };
        // ToList renders every page now and keeps all images in memory together, in page order.
        IReadOnlyList<byte[]> images = document.GenerateImages(settings).ToList();
        return Task.FromResult(images);
    }

    // ===== 標準版 =====

    /// <summary>章の並び替え：並び設定に従って章の順序を決める（無ければ既定）</summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(
        List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // With no settings, the default list comes back as the same instance, in its built-in
        // order.
        if (settings is null || settings.Count == 0)
        {
            return all;
        }
        // Chapter keys in each descriptor list must be unique, because ToDictionary throws on a
        // duplicate key.
        var byKey = all.ToDictionary(d => d.Key);
        var used = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();
        // Example: default [a,b,c,d] with settings [c on, a off, c on, x on] gives [c] from this
        // loop, because the second c and the unknown x are skipped. The tail loop then adds b and
        // d, so the result is [c,b,d] and a stays out.
        foreach (var s in settings)
        {
            // The key is marked used before the Enabled check. This lets a disabled chapter stay
            // out of the tail loop, and makes the first occurrence of a repeated key decide its
            // place.
            if (!used.Add(s.Key))
            {
                continue;
            }
            // Keys with no matching descriptor are ignored, so settings may name chapters that
            // this edition lacks.
            if (s.Enabled && byKey.TryGetValue(s.Key, out var d))
            {
                ordered.Add(d);
            }
        }
        // 万一定義にない章が既定に残っていても、抜け落ちないよう末尾に足す
        foreach (var d in all)
        {
            // Chapters the settings never mention are added in their default order, so new
            // chapters still appear when stored settings predate them.
            if (used.Add(d.Key))
            {
                ordered.Add(d);
            }
        }
        return ordered;
    }

    /// <summary>独自章（タイトルと本文）があれば最終ページ（総論）の直前に独立ページで描く</summary>
    private static void AppendCustomChapterIfPresent(
        IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // The practitioner page exists only when a layout store returned settings.
        if (layoutSettings is null)
        {
            return;
        }
        var title = (layoutSettings.CustomChapterTitle ?? "").Trim();
        var body = (layoutSettings.CustomChapterBody ?? "").Trim();
        // Both title and body must be non-blank after trimming. A title without a body, or a body
        // without a title, gives no page.
        if (title.Length == 0 || body.Length == 0)
        {
            return;
        }
        // Receives the trimmed title and body, so leading and trailing blank lines never reach the
        // page.
        AddCustomChapterPage(container, ctx, title, body);
    }

    private static Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // The descriptors are only lambdas at this point, so reordering builds no pages. Pages are
        // created when each Render runs inside Document.Create.
        var ordered = ApplyChapterLayout(BuildStandardChapterDescriptors(request, ctx), layoutSettings?.StandardChapters);
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "標準版　総合鑑定");
            // A chapter may add no page, one page or several, depending on whether its data is
            // present.
            foreach (var chapter in ordered)
            {
                chapter.Render(container);
            }
            // Fixed placement: after every configurable chapter and just before the closing page,
            // whatever the chapter order.
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            // The closing page gets the raw reading text, while the lifetime edition passes the
            // cleaned text.
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>標準版帳票の章表（章構成・順序＝初期値）</summary>
    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // The summary lines are captured once and shared by all chapter lambdas. Each chapter
        // picks out its own groups.
        var lines = request.SummaryLines;
        return new List<ChapterDescriptor>
        {
            new("basic-info", c => AddBasicInfoPage(c, request, ctx)),
            new("gua", c => PdfReportComponents.AddGroupTablePage(c, ctx, "本命卦", "Kua数・卦・東西四命と五行", lines, "本命卦")),
            new("bazhai", c => PdfReportComponents.AddGroupTablePage(c, ctx, "八宅の方位（八游星）", "各方位の游星と吉凶ランク", lines, "八宅", "八宅方位", "方位", "游星", "吉方", "凶方")),
            new("chart", c => AddChartPage(c, request, ctx)),
            new("xuankong", c => PdfReportComponents.AddGroupTablePage(c, ctx, "玄空飛星（看板）", "運・山・向の九宮配置", lines, "玄空飛星", "玄空九宮")),
            new("narrative", c => PdfReportComponents.AddReadingNarrativePages(c, ctx, request.ReadingText, "鑑定本文", "本命卦と八宅方位が物語る、暮らしと運気のすべて", null)),
            new("fortune-curve", c => AddFortuneCurvePages(c, ctx, lines)),
            new("complete-guide", c => AddCompleteGuidePages(c, ctx, lines)),
            new("domain-reading", c => AddDomainReadingPages(c, ctx, lines)),
            new("annual", c => PdfReportComponents.AddGroupTablePage(c, ctx, "年運（流年）", "年ごとの吉方・太歳・歳破の流れ", lines, "年運", "流年", "太歳", "歳破")),
            new("day-calendar", c => AddDayCalendarPage(c, request, ctx)),
        };
    }

    private static Document BuildLifetime(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Lifetime reports use their own chapter keys and their own settings list, independent of
        // the standard order.
        var ordered = ApplyChapterLayout(BuildLifetimeChapterDescriptors(request, ctx), layoutSettings?.LifetimeChapters);
        // Reference and supervision labels are stripped from the closing text as well as from the
        // narrative.
        var closingText = PremiumText(request.ReadingText);
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "一生鑑定書　生涯の方位と運気");
            foreach (var chapter in ordered)
            {
                chapter.Render(container);
            }
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, closingText, SummaryHeading);
        });
    }

    /// <summary>一生鑑定の章表</summary>
    private static List<ChapterDescriptor> BuildLifetimeChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return new List<ChapterDescriptor>
        {
            new("basic-info", c => AddBasicInfoPage(c, request, ctx, lifetime: true)),
            new("lifetime-axis", c => AddLinesTablePage(c, ctx, "本命卦の生涯軸", "生涯を通じて変わらない、本命卦の持ち味と方位の軸", lines, new[] { "生涯軸" }, "項目", "結果", "解説", 96f, 120f)),
            new("direction-life", c => AddLinesTablePage(c, ctx, "八方位と人生領域", "四吉方・四凶方が受け持つ暮らしの領域と、活かし方・備え", lines, new[] { "方位領域" }, "方位", "游星", "領域と活かし方・備え", 56f, 96f)),
            new("chart", c => AddChartPage(c, request, ctx, lifetime: true)),
            new("narrative", c => PdfReportComponents.AddReadingNarrativePages(c, ctx, PremiumText(PremiumDeepDive.ExcludeDeepDiveSections(request.ReadingText)), "鑑定本文", "本命卦と八宅方位が物語る、暮らしと運気のすべて", null)),
            new("deep-reading", c => AddDeepReadingPages(c, ctx, lines)),
            new("fortune-curve", c => AddFortuneCurvePages(c, ctx, lines)),
            new("age-periods", c =>
            {
                // One key covers two pages, so hiding or moving age-periods also hides or moves
                // the nine-star deep reading table.
                AddAgeBlockPages(c, ctx, lines);
                AddLinesTablePage(c, ctx, "流年の中宮星×本命卦の深読み", "どの年にも巡る九星9種それぞれが、本命卦にとってどんな年回りかを読み解く解説文庫", lines, new[] { "文庫流年" }, "流年中宮", "本命卦", "深読み", 90f, 70f);
            }),
            new("sanyuan", c =>
            {
                // Like age-periods, this key controls both nine-period tables together.
                AddLinesTablePage(c, ctx, "三元九運の推移", "生涯が重なる各運の中宮星と、本命卦の八宅方位との関係", lines, new[] { "三元九運" }, "運", "中宮星", "生涯との重なりと本命卦の方位", 150f, 96f);
                AddLinesTablePage(c, ctx, "三元九運の深読み", "生涯が重なる各運の性質と、暮らしへの映し方を読み解く解説文庫", lines, new[] { "文庫九運" }, "運", "中宮星", "深読み", 50f, 96f);
            }),
            new("xuankong-life", c =>
            {
                AddXuankongLifePages(c, ctx, lines);
                AddLinesTablePage(c, ctx, "山星×向星の深読み", "現住居の各宮に現れる山星と向星の組合せを読み解く解説文庫", lines, new[] { "文庫玄空" }, "宮", "山星・向星", "深読み", 56f, 90f);
            }),
            new("complete-guide", c => AddCompleteGuidePages(c, ctx, lines)),
            new("domain-reading", c => AddDomainReadingPages(c, ctx, lines)),
        };
    }

    /// <summary>
    /// 深読み表ページ：解説文庫の4群（本命卦×分野／本命卦×八方位／游星×部屋／住まいの整え方）
    /// </summary>
    private static void AddDeepReadingPages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        // Each of these four tables is dropped on its own when its group has no rows, so the
        // chapter can give anywhere from zero to four pages.
        AddLinesTablePage(container, ctx,
            "本命卦×分野の深読み",
            "本命卦の持ち味を人生の分野ごとに読み解く解説文庫",
            lines, new[] { "文庫分野" }, "分野", "本命卦と分野", "深読み", 70f, 110f);
        AddLinesTablePage(container, ctx,
            "本命卦×八方位の深読み",
            "八つの方位それぞれの游星を、本命卦の持ち味と重ねて読む解説文庫",
            lines, new[] { "文庫方位" }, "方位", "游星", "深読み", 56f, 90f);
        AddLinesTablePage(container, ctx,
            "游星×部屋の深読み",
            "最良方位と最も注意する方位の游星が、各部屋に重なるときの活かし方・備え",
            lines, new[] { "文庫部屋" }, "部屋×游星", "方位", "深読み", 90f, 110f);
        AddLinesTablePage(container, ctx,
            "住まいの整え方の深読み",
            "玄関から収納・引っ越しまで、暮らしの作法を26のテーマで読み解く解説文庫",
            lines, new[] { "文庫住まい" }, "テーマ", "項目", "深読み", 56f, 110f);
    }

    /// <summary>運気カーブのページ（SVG図＋注記表＋年齢期別要約表）</summary>
    private static void AddFortuneCurvePages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        // The curve SVG is taken from the Note of the first line in its group, and any later lines
        // of that group are ignored.
        var svg = lines.FirstOrDefault(l => l.Group == "運気カーブ図")?.Note;
        // Without the SVG, the whole chapter is skipped, including the age-period summary table
        // below.
        if (string.IsNullOrWhiteSpace(svg))
        {
            return;
        }
        var p = ctx.Palette;
        // Note rows are optional. With none, the page shows the chart alone.
        var notes = lines.Where(l => l.Group == "運気カーブ注記").ToList();
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "一生運気カーブ", "0〜100歳の流年九星×本命卦の吉凶方位一致度（独自指標）");
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                    .AlignCenter().Width(470).Svg(svg);
                // The notes table shares the chart page and is never given a page of its own.
                if (notes.Count > 0)
                {
                    column.Item().PaddingTop(10).Element(e =>
                        AddThreeColumnTable(e, ctx, notes, "項目", "区分", "説明", 110, 70));
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
        // Added as a second page only after the chart page, and dropped like any lines table when
        // its group is empty.
        AddLinesTablePage(container, ctx,
            "年齢期ごとの運気カーブ",
            "9年ごとの年齢期（最終期のみ11年）の平均一致度と、一致度の高い年・低い年の数",
            lines, new[] { "運気カーブ期" }, "年齢期", "平均一致度", "内訳", 110f, 70f);
    }

    /// <summary>鑑定結果活用ガイド：八游星／玄空飛星の全選択肢を一度に総覧する</summary>
    private static void AddCompleteGuidePages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        var p = ctx.Palette;
        // Each star line becomes one page, in the order the lines arrive.
        var stars = lines.Where(l => l.Group == "八游星ガイド").ToList();
        // Room lines are linked to a star by label only, so a room whose label matches no star is
        // never printed.
        var rooms = lines.Where(l => l.Group == "八游星ガイド部屋").ToList();
        foreach (var star in stars)
        {
            // 游星名の括弧書きを外した形で、部屋の行の游星名と突き合わせる
            var starName = star.Label.Split('（')[0];
            // Matching uses the label up to the first full-width parenthesis, for example X（Y）
            // becomes X. A label with no parenthesis is compared as a whole.
            var starRooms = rooms.Where(r => r.Label == starName).ToList();
            // The star card is always drawn. The room table is added only when at least one room
            // line matches.
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx,
                        "八游星完全ガイド　" + star.Label,
                        "あなたの本命卦での方位と、暮らしの場所ごとの活かし方・備え");
                    column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Column(card =>
                    {
                        card.Item().Text("本命卦での方位と吉凶　" + star.Value)
                            .FontSize(11).SemiBold().FontColor(p.Navy);
                        card.Item().PaddingTop(4).Text(star.Note).FontSize(10).LineHeight(1.55f);
                    });
                    if (starRooms.Count > 0)
                    {
                        column.Item().PaddingTop(10).Text("暮らしの場所ごとの活かし方・備え")
                            .FontSize(11).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(54);
                                columns.RelativeColumn();
                            });
                            var i = 0;
                            foreach (var r in starRooms)
                            {
                                // Striping happens only when the context enables premium inner
                                // pages. It tints the rows at odd indexes, counted from zero: the
                                // second, the fourth and so on.
                                var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(4)
                                    .Text(r.Value).FontSize(9.5f).SemiBold();
                                table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(4)
                                    .Text(r.Note).FontSize(8.8f).LineHeight(1.4f);
                                i++;
                            }
                        });
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }

        // The pair guide page is added after all star pages and only when pair lines exist, so the
        // chapter can be empty.
        var pairs = lines.Where(l => l.Group == "玄空ガイド").ToList();
        if (pairs.Count > 0)
        {
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx,
                        "玄空 山星×向星 組合せガイド", "登録した家の九宮のうち、山星と向星の組合せを解説に持つ宮");
                    column.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(92);
                            columns.ConstantColumn(64);
                            columns.RelativeColumn();
                        });
                        table.Header(header =>
                        {
                            foreach (var head in new[] { "宮", "山星・向星", "組合せの読み" })
                            {
                                header.Cell().Background(p.Navy).Padding(5)
                                    .Text(head).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                            }
                        });
                        var i = 0;
                        foreach (var r in pairs)
                        {
                            var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(r.Label).FontSize(9.5f).SemiBold();
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(r.Value).FontSize(9.5f);
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(r.Note).FontSize(8.8f).LineHeight(1.4f);
                            i++;
                        }
                    });
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>領域リーディング：後天八卦の八方位×人生領域（総合・恋愛・仕事・金運・健康・対人・住まい）</summary>
    private static void AddDomainReadingPages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        AddLinesTablePage(container, ctx,
            "領域リーディング　八方位×人生領域",
            "本命卦の游星の配当で読む、方位ごとの領域（支える領域・気をつけたい領域）",
            lines, new[] { "領域方位" }, "方位", "游星", "この方位が受け持つ領域", 56f, 84f);
        AddLinesTablePage(container, ctx,
            "領域リーディング　人生領域ごとの方位",
            "総合・恋愛・仕事・金運・健康・対人・住まいを、支える方位と気をつける方位で読む",
            lines, new[] { "領域読み" }, "領域", "支える方位", "気をつける方位と読み", 70f, 120f);
    }

    /// <summary>一生鑑定書向けの表記整形：「（参考値）」などの肩書きを外してすっきり見せる。</summary>
    private static string? PremiumText(string? text)
    {
        // The combined label is removed first. Removing the bare words first would turn （参考値・要監修）
        // into （・） instead of removing it. A null input returns null.
        return text?.Replace("（参考値・要監修）", "").Replace("（参考値）", "").Replace("（要監修）", "").Replace("参考値", "").Replace("要監修", "");
    }

    /// <summary>3列（項目／結果／解説）の表ページ。指定群の行が無ければ章ごと省く</summary>
    private static void AddLinesTablePage(
        IDocumentContainer container, PdfReportContext ctx,
        string title, string subtitle, IReadOnlyList<ReadingLineDto> lines,
        string[] groups, string head1, string head2, string head3,
        float width1, float width2)
    {
        // Group matching is exact. A line whose group is not in the list never appears, even if
        // its label fits.
        var rows = lines.Where(l => groups.Contains(l.Group)).ToList();
        if (rows.Count == 0)
        {
            return;
        }
        // Every lines table gets its own page with the standard page setup, heading and footer. A
        // long table flows onto more pages.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                column.Item().PaddingTop(12).Element(e => AddThreeColumnTable(e, ctx, rows, head1, head2, head3, width1, width2));
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>3列（項目／結果／解説）の罫線表。プレミアムは1行おきに和紙トーンの帯</summary>
    private static void AddThreeColumnTable(IContainer container, PdfReportContext ctx, IReadOnlyList<ReadingLineDto> rows, string head1, string head2, string head3, float width1, float width2)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The first two widths are fixed and given in points. The third column takes
                // whatever width remains.
                columns.ConstantColumn(width1);
                columns.ConstantColumn(width2);
                columns.RelativeColumn();
            });
            // A table header in QuestPDF repeats at the top of each page the table spans.
            table.Header(header =>
            {
                foreach (var head in new[] { head1, head2, head3 })
                {
                    header.Cell().Background(ctx.Palette.Navy).Padding(5)
                        .Text(head).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                }
            });

            var i = 0;
            foreach (var r in rows)
            {
                // Same zebra rule as the guide tables: white rows unless premium inner pages are
                // on, with the tint on odd indexes.
                var bg = ctx.PremiumInnerPages && i % 2 == 1 ? ctx.Palette.Washi : "#FFFFFF";
                table.Cell().Background(bg).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5)
                    .Text(r.Label).FontSize(9.5f).SemiBold();
                table.Cell().Background(bg).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5)
                    .Text(r.Value).FontSize(9.5f);
                table.Cell().Background(bg).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5)
                    .Text(r.Note).FontSize(9f).FontColor(ctx.Palette.Navy);
                i++;
            }
        });
    }

    /// <summary>年齢期別のページ（第1期〜第11期、行のある期のみ）</summary>
    private static void AddAgeBlockPages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        var p = ctx.Palette;
        // Summaries are paired with blocks by position: block n uses the nth summary line, not a
        // line matched by label.
        var summaries = lines.Where(l => l.Group == "生涯年齢期").ToList();
        // Blocks run from 1 to 11. Each block's rows come from the group name given by
        // FengshuiLifetimeReport.BlockRowsGroup.
        for (var block = 1; block <= FengshuiLifetimeReport.BlockCount; block++)
        {
            // A block with no rows gives no page, even if a summary line exists for it.
            var rows = lines.Where(l => l.Group == FengshuiLifetimeReport.BlockRowsGroup(block)).ToList();
            if (rows.Count == 0)
            {
                continue;
            }
            // When there are fewer summaries than the block number, the heading falls back to the
            // block number and the summary card is left out.
            var summary = block - 1 < summaries.Count ? summaries[block - 1] : null;
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx,
                        summary is null ? $"年齢期 第{block}期" : "年齢期　" + summary.Label,
                        summary is null ? "流年九星・太歳・歳破と本命卦の方位" : summary.Value + "　流年九星・太歳・歳破と本命卦の方位");
                    if (summary is not null)
                    {
                        column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                            .Text(summary.Note).FontSize(10).LineHeight(1.55f);
                    }
                    column.Item().PaddingTop(10).Element(e =>
                        AddThreeColumnTable(e, ctx, rows, "年（年齢）", "流年中宮", "太歳・歳破と本命卦の方位", 100, 100));
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>現住居（玄空飛星）：九宮の概要と配置＋直近10年の流年と太歳・歳破方位</summary>
    private static void AddXuankongLifePages(
        IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<ReadingLineDto> lines)
    {
        // The page needs at least one house line and uses only the first one's Value and Note,
        // joined by a line break.
        var house = lines.Where(l => l.Group == "玄空住居").ToList();
        if (house.Count == 0)
        {
            return;
        }
        // The palace and year lists may be empty. The grid then shows direction names with blank
        // values, and the year table shows only its header.
        var palaces = lines.Where(l => l.Group == "玄空住居九宮").ToList();
        var years = lines.Where(l => l.Group == "玄空住居流年").ToList();
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx,
                    "現住居の玄空飛星×流年", "家の向きと入居の運から立てた九宮と、直近10年の太歳・歳破方位の宮");
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(house[0].Value + "\n" + house[0].Note).FontSize(10).LineHeight(1.55f);
                column.Item().PaddingTop(12).Text("九宮の配置（運星・山星・向星）")
                    .FontSize(11).SemiBold().FontColor(p.Navy);
                // The palace grid is placed between the house summary and the yearly table.
                column.Item().PaddingTop(4).Element(e => AddPalaceGrid(e, ctx, palaces));
                column.Item().PaddingTop(12).Text("直近10年の流年と、太歳・歳破方位の宮")
                    .FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Element(e =>
                    AddThreeColumnTable(e, ctx, years, "年", "流年中宮", "太歳・歳破方位の宮の星", 60, 110));
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>後天九宮を3×3の表で描く（中央の宮は和紙トーン）</summary>
    private static void AddPalaceGrid(IContainer container, PdfReportContext ctx, IReadOnlyList<ReadingLineDto> palaces)
    {
        // Cells fill left to right, three per row, so this order gives northwest, north and
        // northeast along the top row and the centre palace in the middle.
        string[] order = { "西北", "北", "東北", "西", "中", "東", "西南", "南", "東南" };
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn();
            });
            // All nine cells are always drawn, whatever palace lines exist.
            foreach (var pos in order)
            {
                // The first line with a matching label wins. A missing palace shows an empty value
                // under its direction name.
                var row = palaces.FirstOrDefault(l => l.Label == pos);
                table.Cell().Border(1).BorderColor(ctx.Palette.Line)
                    .Background(pos == "中" ? ctx.Palette.Washi : "#FFFFFF").Padding(6).Column(col =>
                    {
                        col.Item().Text(pos).FontSize(9.5f).SemiBold().FontColor(ctx.Palette.Navy);
                        col.Item().Text(row?.Value ?? "").FontSize(10);
                    });
            }
        });
    }

    /// <summary>独自章の1枚ページ：ヘッダ・フッタは他章と揃う</summary>
    private static void AddCustomChapterPage(
        IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, "鑑定士からのメッセージ");
                // Windows line breaks are normalised first. Each non-empty trimmed line becomes
                // its own paragraph, so runs of blank lines add no extra space.
                var lines = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                {
                    column.Item().PaddingTop(14).Text(body).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
                else
                {
                    // Every paragraph gets the same 14-point gap above it, including the first,
                    // which sits below the heading.
                    foreach (var t in lines)
                    {
                        column.Item().PaddingTop(14).Text(t).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    }
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The summary edition has a fixed page order and ignores layout settings and the practitioner
    /// page.
    /// </summary>
    private static Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要約版　鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "本命卦と八宅の要点", "本命卦・東西四命・吉方/凶方の游星", lines,
                "本命卦", "八宅", "八宅方位", "方位", "游星", "吉方", "凶方");
            // The narrative drops the deep-dive sections, but the closing page below still gets
            // the full reading text.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, PremiumDeepDive.ExcludeDeepDiveSections(request.ReadingText), "本質と活かし方", "あなたの軸となる吉方位と暮らしの指針",
                "総合所見", "本命卦", "吉方", "凶方", "性格", "開運", "方位の活かし方");
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// Fixed order: cover, basic information, main trigram table, direction board, direction table,
    /// narrative, closing.
    /// </summary>
    private static Document BuildBazhai(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "八宅方位鑑定書");
            AddBasicInfoPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "本命卦", "Kua数・卦・東西四命と五行", lines, "本命卦");
            AddChartPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "八方位の游星と吉凶", "生気・天医・延年・伏位／禍害・六殺・五鬼・絶命", lines,
                "八宅", "八宅方位", "方位", "游星", "吉方", "凶方");
            PdfReportComponents.AddReadingNarrativePages(container, ctx, PremiumDeepDive.ExcludeDeepDiveSections(request.ReadingText), "方位の読み解き", "暮らしに活かす吉方位と避けたい凶方位",
                "八宅", "吉方", "凶方", "玄関", "寝室", "仕事", "健康", "人間関係", "開運", "方位の活かし方");
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// The day calendar comes after the narrative here, and is skipped silently when the request
    /// has no calendar SVG.
    /// </summary>
    private static Document BuildAnnualFortune(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "年運（流年）レポート");
            AddBasicInfoPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "年運（流年）", "年ごとの吉方・太歳・歳破の流れ", lines,
                "年運", "流年", "太歳", "歳破");
            PdfReportComponents.AddReadingNarrativePages(container, ctx, PremiumDeepDive.ExcludeDeepDiveSections(request.ReadingText), "運勢の読み解き", "時の流れに沿った吉方位と注意方位の指針",
                "年運", "流年", "今年", "太歳", "歳破", "吉方", "開運");
            AddDayCalendarPage(container, request, ctx);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// The compatibility edition has no basic information page and no chart page.
    /// </summary>
    private static Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相性鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "二人の本命卦と方位", "それぞれの本命卦・東西四命・吉方の対照", lines,
                "本命卦", "八宅", "方位", "游星", "相性");
            // Unlike the other editions, this passes the reading text without removing deep-dive
            // sections.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "相性の読み解き", "二つの本命卦が織りなす暮らしの相性",
                "総合所見", "相性", "本命卦", "同じ群", "東西四命", "住まい", "恋愛", "結婚", "つきあい方");
            // The closing page here uses a different heading from SummaryHeading.
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    // ===== 表紙・共通ページ =====

    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string subtitle)
    {
        // Every edition shares this cover. Only the subtitle changes, while name, theme and rule
        // set come from the request.
        PdfReportComponents.AddClassicCoverPage(
            container, ctx,
            request.CustomerName, request.Theme, request.RuleSetName,
            new PdfReportComponents.ClassicCoverContent(
                "風　水　鑑　定　書",
                "―　本命卦が照らす、吉方位と暮らしの指針　―",
                "風",
                subtitle,
                "本書は風水に基づく鑑定の参考資料です。"));
    }

    /// <summary>
    /// The lifetime flag only removes the "varies by school" clause from the explanation paragraph.
    /// The table rows are the same for every edition.
    /// </summary>
    private static void AddBasicInfoPage(
        IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, bool lifetime = false)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "基本情報と計算条件");
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.Theme);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", request.RuleSetName);
                    // The lunar birth date row appears only when the request supplies a non-blank
                    // value.
                    if (!string.IsNullOrWhiteSpace(request.BirthOldCalendar))
                    {
                        PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日（旧暦）", request.BirthOldCalendar);
                    }
                    PdfReportComponents.AddKeyValueRow(table, ctx, "暦の基準", "立春境界で生年を確定し、本命卦を算出（節入りマスター準拠・JST）");
                    // The date comes from the local clock at render time. It is read separately
                    // from the timestamp in the file name.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                // The paragraph is built by string concatenation so the lifetime edition can leave
                // out the parenthetical clause while the rest stays the same.
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("風水（八宅派）は、生年と性別から本命卦（Kua数）を求め、後天八卦の八方位へ八游星（生気・天医・延年・伏位／禍害・六殺・五鬼・絶命）を割り付けて、吉方位・凶方位を読み解く東洋の環境学です。さらに看板機能として、建物の向きと入居期から玄空飛星（運・山・向の九宮）を立てます。本命卦の境界は立春で判定し、本書では上記の流派設定" + (lifetime ? "" : "（流派により異なります）") + "で計算しています。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>方位盤ページ：先頭SVG＝八宅方位盤、次いで任意で玄空九宮盤・年運盤</summary>
    private static void AddChartPage(
        IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, bool lifetime = false)
    {
        // Without chart SVGs, no chart page is added at all. With them, the first SVG is always
        // the direction board.
        var svgs = request.ChartSvgs;
        if (svgs is null || svgs.Count == 0)
        {
            return;
        }
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "八宅方位盤", "中央＝本命卦、周囲八マス＝各方位の游星と吉凶");
                column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .AlignCenter().Width(404).Svg(svgs[0]);
                // Outside the lifetime edition, the second and optional third SVGs share the board
                // page side by side.
                if (!lifetime && svgs.Count > 1)
                {
                    column.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("玄空九宮（運・山・向）").FontSize(11).SemiBold().FontColor(p.Navy);
                            col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                                .Svg(svgs[1]);
                        });
                        if (svgs.Count > 2)
                        {
                            row.ConstantItem(12);
                            // The third chart gets twice the relative width of the second, with a
                            // 12-point gap between them.
                            row.RelativeItem(2).Column(col =>
                            {
                                col.Item().Text("年運の吉方").FontSize(11).SemiBold().FontColor(p.Navy);
                                col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                                    .Svg(svgs[2]);
                            });
                        }
                    });
                }
                // The legend and note are drawn after the charts, in every case, on the board
                // page.
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("吉方＝白マス").FontSize(9.5f).FontColor(p.Navy);
                    row.ConstantItem(16);
                    row.AutoItem().Text("凶方＝灰マス").FontSize(9.5f).FontColor(p.SubInk);
                });
                column.Item().PaddingTop(6).Text("※ 図は本命卦から自動生成したものです。游星の割付・吉凶ランクは流派により異なります。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
        // In the lifetime edition, the second and third SVGs move to their own page at the board's
        // 404-point width. Three SVGs therefore give two pages.
        if (lifetime && svgs.Count > 1)
        {
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, "玄空九宮と年運の吉方", "運・山・向の九宮（左＝山星・中＝運星・右＝向星）と、直近の年運の吉方");
                    column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                        .AlignCenter().Width(404).Svg(svgs[1]);
                    if (svgs.Count > 2)
                    {
                        column.Item().PaddingTop(10).Text("年運の吉方").FontSize(11).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8)
                            .AlignCenter().Width(404).Svg(svgs[2]);
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>日運カレンダー：SVGカレンダー＋凡例（最良・良・要注意・平）</summary>
    private static void AddDayCalendarPage(
        IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // With no calendar SVG the page is skipped, so callers can add this unconditionally.
        if (string.IsNullOrWhiteSpace(request.DayCalendarSvg))
        {
            return;
        }
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // A missing calendar title falls back to a generic subtitle.
                PdfReportComponents.AddHeading(column, ctx, "日運カレンダー", request.DayCalendarTitle ?? "各日の吉方・吉凶の目安");
                column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Svg(request.DayCalendarSvg);
                // Legend colours are fixed here and do not follow the design theme's palette.
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("◎ 最良").FontSize(9.5f).FontColor("#1F9D57");
                    row.ConstantItem(16);
                    row.AutoItem().Text("○ 良").FontSize(9.5f).FontColor("#2F77C7");
                    row.ConstantItem(16);
                    row.AutoItem().Text("△ 要注意").FontSize(9.5f).FontColor("#D8943B");
                    row.ConstantItem(16);
                    row.AutoItem().Text("・ 平").FontSize(9.5f).FontColor("#6B7280");
                });
                column.Item().PaddingTop(8)
                    .Text("※ ご本人の本命卦（吉方・凶方）と各日の九星・太歳の関係から算出した個人化の目安です（風水の枠内）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Loaded from resources/fonts by both entry points and registered under FontName, alongside
    /// the medium, semibold and bold weights.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };

    /// <summary>章の並び替え用の記述子（並び替えマスターの章キーと帳票ページを結ぶ台帳）</summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);
}
