/*
 * Shared helpers for the tool reports. CreateContext registers the bundled Mincho fonts and builds
 * the PdfReportContext whose palette and profile every drawing method reads, so it must run before
 * any page is composed. The other methods turn chart data into label strings or draw fixed pieces:
 * the nine-star board, its legend and a closing page with the disclaimer.
 */
using System.IO;
using System.Linq;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;

namespace FengshuiPro.Pdf;

internal static class ToolsPdfCommon
{
    public const string FontName = "FengshuiMincho";
    public const bool IsPremiumBuild = true;
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    public static string[] Weekdays { get; } = ["日", "月", "火", "水", "木", "金", "土"];

    /// <summary>
    /// Fonts are loaded from resources/fonts under the app's base directory. A null profile falls
    /// back to FengshuiBranding.DefaultProfile, and the theme id goes through the premium resolver
    /// so that premium themes can be selected.
    /// </summary>
    public static PdfReportContext CreateContext(FortuneKit.Application.Operations.PractitionerProfile profile, bool isTrial, string designThemeId)
    {
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        return new PdfReportContext(
            profile ?? FengshuiBranding.DefaultProfile,
            isTrial,
            FontName,
            FengshuiPremiumDesignThemes.Resolve(designThemeId),
            TrialCornerLabel: "体験版　SAMPLE",
            TrialBannerTag: "【体験版・SAMPLE】 ");
    }

    /// <summary>顧客名と出力先を検証し、出力先フォルダを作成する。</summary>
    public static void Validate(string customerName, string outputDirectory)
    {
        // Whitespace-only values count as missing, and the folder is created only after both
        // checks pass, so a bad name leaves no folder behind.
        if (string.IsNullOrWhiteSpace(customerName))
            throw new ArgumentException("Customer name is required.", nameof(customerName));

        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(outputDirectory));

        Directory.CreateDirectory(outputDirectory);
    }

    /// <summary>本命卦ラベル（例: 6・坎（北）／東四命）。命理数学は Core 側に残し、PDFは表示文字列だけを作る。</summary>
    public static string GuaLabel(FengshuiChart chart)
        => $"{chart.Gua.KuaNumber}・{chart.Gua.Trigram.Kanji()}（{chart.Gua.HomeDirection.Kanji()}）／{chart.Gua.Group.Label()}";

    /// <summary>吉方位の游星と方位を並べた文字列。</summary>
    public static string AuspiciousText(IEnumerable<DirectionReading> readings)
    {
        var list = readings.ToList();
        // An empty sequence yields なし rather than an empty string. Otherwise the star＝direction
        // pairs are joined with a full-width space.
        return list.Count == 0 ? "なし" : string.Join("　", list.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}"));
    }

    /// <summary>3×3 の九星盤。南を上にし、中央を中宮とする。</summary>
    public static void AddNineStarBoard(IContainer container, PdfReportContext ctx, FengshuiChart chart,
        NineStarBoard board, float cell, Direction8? grandDuke = null, Direction8? yearBreaker = null)
    {
        var p = ctx.Palette;

        // 南を上に固定する: 上段 南西・南・南東、中段 西・中宮・東、下段 北西・北・北東。
        var order = new Direction8?[][]
        {
            [Direction8.Southwest, Direction8.South, Direction8.Southeast],
            [Direction8.West, null, Direction8.East],
            [Direction8.Northwest, Direction8.North, Direction8.Northeast]
        };

        // 大きな盤では大きめの文字、小さな盤では縮めた文字にする。
        var big = cell >= 80f ? 24f : 17f;
        // Cells of 80 points or more get 24 and 8.5 point text, and smaller cells get 17 and 7.2,
        // so a 60-point cell uses 17 and 7.2.
        var small = cell >= 80f ? 8.5f : 7.2f;

        container.DefaultTextStyle(x => x.LineHeight(1.12f))
            .Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The table has three fixed columns, so the nine cells emitted row by row wrap
                // into the 3×3 layout, and order must stay three rows of three.
                for (var i = 0; i < 3; i++) columns.ConstantColumn(cell);
            });

            foreach (var row in order)
                foreach (var pos in row)
                {
                    // For the centre, board.At receives null, and the BaZhai reading and the 太歳/歳破
                    // marks are skipped because pos has no value.
                    var star = board.At(pos);
                    var reading = pos is { } d ? chart.BaZhai.Of(d) : null;
                    // A cell with no reading counts as inauspicious and stays white, while
                    // auspicious cells get the Washi background and a semibold Navy star name.
                    var auspicious = reading?.IsAuspicious ?? false;
                    var marks = new List<string>();
                    // One cell carries both marks if grandDuke and yearBreaker name the same
                    // direction, and the marks are joined with a space.
                    if (pos is { } tp && tp == grandDuke) marks.Add("太歳");
                    if (pos is { } yb && yb == yearBreaker) marks.Add("歳破");

                    table.Cell().Height(cell).Border(0.7f).BorderColor(p.Line)
                        .Background(auspicious ? p.Washi : "#FFFFFF")
                        .Padding(3).Column(col =>
                    {
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Text(pos?.Kanji() ?? "中宮")
                                .FontSize(small).FontColor(p.SubInk);
                            if (reading is not null)
                            {
                                var readingStar = r.AutoItem().Text(reading.Star.Kanji()).FontSize(small)
                                    .FontColor(auspicious ? p.Navy : p.SubInk);
                                if (auspicious) readingStar.SemiBold();
                            }
                        });

                        col.Item().AlignCenter().Text(star.ToString()).Bold().FontSize(big).FontColor(p.Navy);
                        var shortName = col.Item().AlignCenter().Text(NineStarBoards.ShortName(star)).FontSize(small);
                        // Only star 5 gets its short name in semibold Enji, and every other star's
                        // short name uses SubInk.
                        if (star == 5) shortName.SemiBold().FontColor(p.Enji); else shortName.FontColor(p.SubInk);
                        if (marks.Count > 0)
                            col.Item().AlignCenter().Text(string.Join(" ", marks)).SemiBold()
                                .FontSize(small).FontColor(p.Enji);
                    });
                }
        });
    }

    /// <summary>命理盤の読み方（吉方位＝薄塗りの宮）を盤の下に添える。</summary>
    public static void AddBoardLegend(ColumnDescriptor column, PdfReportContext ctx, float topPadding = 6)
        => column.Item().PaddingTop(topPadding).Text(
            "薄塗りの宮＝本命卦の吉方（生気・天医・延年・伏位）。右上の文字＝その方位の游星。",
            x => x.FontSize(8.6f).FontColor(ctx.Palette.SubInk));

    /// <summary>
    /// Appends a whole page, so it must be called after the report's other pages for it to come
    /// last. The profile's disclaimer is followed by a fixed no-copying line.
    /// </summary>
    public static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, title);
                column.Item().PaddingTop(12).Text(body).FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").SemiBold().FontSize(11).FontColor(p.Enji);
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            page.AddFooter(ctx);
        });
    }
}
