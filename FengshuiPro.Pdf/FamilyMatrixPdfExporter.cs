/*
 * Builds a printable family compatibility PDF for three to six members and writes it to the
 * requested directory. Export first checks the request, then computes two things up front: each
 * unordered member pair's compatibility, through the calculation engine, and each member's
 * lifetime curve points. It hands these finished lists to static page builders in a fixed order:
 * cover, member table, matrix, pair details, yearly calendar and closing page. The page builders
 * only read what Export passes in and never call the engine. After writing, the file is measured
 * for byte size and page count, and those figures are returned with the pair count.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>
/// 家族相性マトリクス鑑定書
/// 頁構成: 表紙／メンバー一覧・運勢表／相性マトリクス（3〜6名）／ペア別の詳細／家族流年カレンダー。
///
/// - ペアの総合評価は相性鑑定結果の先頭テーマのスコア（テーマが無いときは50点）を使う。
/// - 家族流年は <see cref="FengshuiLifetimeCurve"/> の点列を人ごとに並べる。点が無い年は「―」とする。
/// </summary>
public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    /// <summary>
    /// Shared by BuildPairs, which calls Analyze, and by the lifetime curve computation in Export,
    /// so both kinds of result come from the same engine.
    /// </summary>
    private readonly IFengshuiCalculationEngine calculationEngine;
    /// <summary>
    /// Number of calendar columns, counted forward from the current year, including that year.
    /// </summary>
    private const int TimelineYears = 12;
    /// <summary>
    /// Upper bound on pair detail blocks; pairs beyond it are dropped in BuildPairs order, not by
    /// score.
    /// </summary>
    private const int MaxPairDetails = 15;

    public FamilyMatrixPdfExporter(IFengshuiCalculationEngine engine)
    {
        calculationEngine = engine;
    }

    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        // Runs before the member count check and before any engine work, so a request that fails
        // validation computes nothing.
        ToolsPdfCommon.Validate(request.FamilyName, request.OutputDirectory);
        // Only 3 to 6 members are accepted; for example, 2 or 7 members throw, and the message
        // reports the count actually given.
        if (request.Members.Count < FamilyMatrixLimits.MinMembers || request.Members.Count > FamilyMatrixLimits.MaxMembers)
            throw new ArgumentOutOfRangeException(nameof(request), $"家族相性マトリクスは3〜6名に対応しています（{request.Members.Count}名が指定されました）。");

        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var members = request.Members;
        // Computed once and reused by the matrix page, the detail pages and the returned pair
        // count, so each pair is analyzed exactly once.
        var pairs = BuildPairs(members);
        // Read once so the calendar heading, year columns and point lookups all use the same
        // starting year.
        var currentYear = DateTime.Now.Year;
        // One entry per member in request order; the display name travels with the points, so the
        // calendar page needs no member list and its rows match the other tables.
        var timelines = members.Select(m => (m.DisplayName, Points: FengshuiLifetimeCurve.Compute(m.Chart, calculationEngine))).ToList();

        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.FamilyName, members);
            AddMemberOverviewPage(container, ctx, members);
            // The matrix page must come before the detail pages because the detail note sends the
            // reader to the matrix on the preceding page.
            AddMatrixPage(container, ctx, members, pairs);
            AddPairDetailPages(container, ctx, pairs);
            AddTimelinePage(container, ctx, timelines, currentYear);
            ToolsPdfCommon.AddClosingPage(container, ctx, "結び・ご利用にあたって",
                $"{request.FamilyName} 様のご家族・親しいご関係にある皆さまが、それぞれの持ち味を知り、住まいと日々の関わり方を見つめ直すきっかけになれば幸いです。本書の評価は優劣を示すものではなく、お互いを理解し合うためのヒントとしてご活用ください。");
        });

        // The timestamp goes down to seconds, and MakeSafeFileName is applied to the whole
        // composed name, including the family name.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(outputPath);
        // Size and page count are read from the file just written, so they describe the actual
        // output rather than an estimate.
        return new FamilyMatrixPdfResult(outputPath, new FileInfo(outputPath).Length, PdfPageCounter.Count(outputPath), pairs.Count, DateTimeOffset.Now,
            $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    /// <summary>
    /// Positions are kept alongside the members so the matrix can find a pair by row and column
    /// index; BuildPairs always stores the lower position in IndexA.
    /// </summary>
    private sealed record MemberPair(int IndexA, int IndexB, FamilyMatrixMember A, FamilyMatrixMember B, FengshuiCompatibilityResult Result)
    {
        /// <summary>
        /// The first theme's score stands for the whole pair; when there are no themes the pair
        /// gets 50, which GradeSymbol shows as △.
        /// </summary>
        public int Total => Result.Themes.Count > 0 ? Result.Themes[0].Score : 50;
    }

    /// <summary>
    /// The inner loop starts at i + 1, so no member is paired with itself and each unordered
    /// pair appears once, in the order (0,1), (0,2) … (1,2) …. For example, 3 members give 3 pairs,
    /// 4 give 6 and 6 give 15. The lower-position member's chart is always the first argument to
    /// Analyze.
    /// </summary>
    private List<MemberPair> BuildPairs(IReadOnlyList<FamilyMatrixMember> members)
    {
        var list = new List<MemberPair>();
        for (var i = 0; i < members.Count; i++)
        {
            for (var j = i + 1; j < members.Count; j++)
            {
                list.Add(new MemberPair(i, j, members[i], members[j], calculationEngine.Analyze(members[i].Chart, members[j].Chart)));
            }
        }
        return list;
    }

    /// <summary>総合点のしきい値による評価記号。</summary>
    private static string GradeSymbol(int total) => total >= 80 ? "◎" : total >= 65 ? "○" : total >= 50 ? "△" : "▲";

    /// <summary>流年のレベルを ◎○△▲× に直す。</summary>
    private static string LevelSymbol(int level) => level switch
    {
        5 => "◎",
        4 => "○",
        3 => "△",
        2 => "▲",
        _ => "×"
    };

    /// <summary>
    /// Cover page with the family name, a numbered member table, an explanatory note and the
    /// creation date.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, string familyName, IReadOnlyList<FamilyMatrixMember> members)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス鑑定書", $"{familyName} 様　ご家族・親しいご関係にある{members.Count}名の相性を一覧できる鑑定書");

                // Three columns; each member row below emits exactly three cells, because the
                // table fills cells in sequence.
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                        columns.ConstantColumn(120);
                    });
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "No", "お名前", "生年月日" })
                            header.Cell().Background(p.Navy).Padding(6).Text(title).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                    });
                    for (var index = 0; index < members.Count; index++)
                    {
                        var m = members[index];
                        // Odd-indexed rows, that is the 2nd, 4th and 6th, get the Washi shade, and
                        // the others stay white.
                        var background = index % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text((index + 1).ToString()).FontSize(10);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(m.DisplayName).FontSize(11).SemiBold().FontColor(p.Navy);
                        // The month and day are not zero-padded.
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(m.Chart.Input.BirthDate.ToString("yyyy年M月d日")).FontSize(10);
                    }
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本書は、ご家族や親しいご関係にある皆さまの間柄を、風水（八宅）の相性鑑定でまとめてご覧いただくための資料です。どなたかを評価したり比較したりするものではなく、お互いの持ち味を知り、住まいの方位や日々の関わり方を見つめ直すヒントとしてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);
                // Reads the clock separately from Export's timestamp.
                column.Item().PaddingTop(12).Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One row per member listing Gua data and BaZhai best, worst and four auspicious directions.
    /// </summary>
    private static void AddMemberOverviewPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "メンバー一覧", "各人の本命卦・東西四命・五行・生気と絶命の方位・四吉方");

                column.Item().PaddingTop(12).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    // Seven relative widths, one per header title; the widest goes to the four
                    // auspicious directions, whose text is longest.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(0.6f);
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(2.3f);
                    });
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "お名前", "本命卦", "東西四命", "五行", "生気", "絶命", "四吉方" })
                            header.Cell().Background(p.Navy).Padding(5).Text(title).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                    });
                    // Each row emits seven cells in header order, so the cell count stays in step
                    // with the column definitions.
                    for (var index = 0; index < members.Count; index++)
                    {
                        var chart = members[index].Chart;
                        var background = index % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(members[index].DisplayName).FontSize(9.4f).SemiBold().FontColor(p.Navy);
                        // Combines the kua number, the trigram and the home direction in one cell.
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text($"{chart.Gua.KuaNumber}・{chart.Gua.Trigram.Kanji()}（{chart.Gua.HomeDirection.Kanji()}）").FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(chart.Gua.Group.Label()).FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(chart.Gua.Element.Kanji()).FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(chart.BaZhai.Best.Direction.Kanji()).FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(chart.BaZhai.Worst.Direction.Kanji()).FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(ToolsPdfCommon.AuspiciousText(chart.BaZhai.FourAuspicious)).FontSize(8f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(10).Text("※ 本命卦は生年と性別から定まり、坎・震・巽・離が東四命、坤・乾・兌・艮が西四命です。同じ群の方どうしは吉方位を共有しやすい傾向があります。").FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Square grid with one row and one column per member; each off-diagonal cell shows the pair's
    /// grade and its PeiGua star.
    /// </summary>
    private static void AddMatrixPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性マトリクス", "総合評価　◎良好・○おおむね良好・△普通・▲歩み寄りで深まる（対角線は該当なしの―）");

                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(78);
                        // A fixed 78-point name column plus one equal column per member; for
                        // example, 6 members give 7 columns.
                        foreach (var _ in members) columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        // The empty corner cell keeps the member name headers over their own
                        // columns.
                        header.Cell().Background(p.Navy).Padding(5).Text("").FontColor(Colors.White).FontSize(8.6f);
                        foreach (var member in members)
                            header.Cell().Background(p.Navy).Padding(4).AlignCenter().Text(member.DisplayName).FontColor(Colors.White).FontSize(8).SemiBold();
                    });
                    for (var i = 0; i < members.Count; i++)
                    {
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(members[i].DisplayName).FontSize(9).SemiBold().FontColor(p.Navy);
                        for (var j = 0; j < members.Count; j++)
                        {
                            // The diagonal still needs a cell, because skipping it would shift
                            // every later cell in the row left.
                            if (i == j)
                            {
                                table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).AlignCenter().Text("―").FontSize(11).FontColor(p.SubInk);
                                continue;
                            }
                            // Pairs are stored only once, so both index orders are tried; cell
                            // (2,0) reuses the pair stored as (0,2). Both mirror cells therefore
                            // show the same grade and the same StarAtoB label. First always finds
                            // a match because BuildPairs covers every i < j.
                            var pair = pairs.First(pr => (pr.IndexA == i && pr.IndexB == j) || (pr.IndexA == j && pr.IndexB == i));
                            table.Cell().Background(background).BorderBottom(0.8f).BorderColor(p.Line).Padding(4).AlignCenter().Column(cell =>
                            {
                                cell.Item().AlignCenter().Text(GradeSymbol(pair.Total)).FontSize(13).Bold().FontColor(p.Navy);
                                // Auspicious pairings are drawn in navy, and the others use the
                                // subdued ink.
                                cell.Item().AlignCenter().Text(pair.Result.PeiGua.StarAtoB.Kanji() + "配").FontSize(7.2f).FontColor(pair.Result.PeiGua.IsAuspicious ? p.Navy : p.SubInk);
                            });
                        }
                    }
                });

                column.Item().PaddingTop(10).Text("※ 評価記号は既存の1対1相性鑑定（総合スコア）の区分をそのまま用いています。小さな文字は八宅の配卦法（生気配・天医配・延年配・伏位配が吉配）です。優劣ではなく、関わり方の目安としてご覧ください。")
                    .FontSize(8.6f).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 先頭の <see cref="MaxPairDetails"/> 組だけを詳細ページへ載せる
    /// （上限を超えた場合は注記でマトリクスを案内する）。
    /// </summary>
    private static void AddPairDetailPages(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        // At most MaxPairDetails pairs are taken, in BuildPairs order.
        var shown = pairs.Take(MaxPairDetails).ToList();
        // A single page descriptor holds every block; the content flows onto as many physical
        // pages as it needs.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ペア別　相性の詳しい所見", $"{shown.Count}組・群と配卦／共通の吉方位／テーマ別スコア／ひとこと所見");

                foreach (var pair in shown)
                {
                    var result = pair.Result;
                    // ShowEntire keeps a pair's block from splitting across pages and moves it
                    // whole to the next page instead.
                    column.Item().PaddingTop(14).ShowEntire().Column(block =>
                    {
                        block.Item().Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8).Row(row =>
                        {
                            row.RelativeItem().Text($"{pair.A.DisplayName}　×　{pair.B.DisplayName}").FontSize(12).Bold().FontColor(p.Navy);
                            // For example, a Total of 72 prints as ○ followed by 総合72点.
                            row.AutoItem().Text($"{GradeSymbol(pair.Total)}　総合{pair.Total}点").FontSize(12).Bold().FontColor(p.Enji);
                        });
                        // Takes the first relation in category 群; if there is none, both the
                        // relation and the target print as empty text.
                        var relation = result.Relations.FirstOrDefault(r => r.Category == "群");
                        block.Item().PaddingTop(5).Text($"群　{relation?.Relation ?? ""}（{relation?.Target ?? ""}）　／　配卦　{pair.A.DisplayName}→{pair.B.DisplayName}は{result.PeiGua.StarAtoB.Kanji()}配、{pair.B.DisplayName}→{pair.A.DisplayName}は{result.PeiGua.StarBtoA.Kanji()}配（{(result.PeiGua.IsAuspicious ? "吉配" : "凶配")}）")
                            .FontSize(8.8f).LineHeight(1.5f).FontColor(p.Ink);
                        // An empty shared direction list prints 重なりなし instead of an empty join.
                        block.Item().PaddingTop(2).Text(
                                $"共通の吉方位　{(result.SharedDirections.Auspicious.Count == 0 ? "重なりなし" : string.Join("・", result.SharedDirections.Auspicious.Select(d => d.Kanji())))}"
                                + $"　／　共通の凶方位　{(result.SharedDirections.Inauspicious.Count == 0 ? "重なりなし" : string.Join("・", result.SharedDirections.Inauspicious.Select(d => d.Kanji())))}")
                            .FontSize(8.8f).LineHeight(1.5f).FontColor(p.Ink);
                        block.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(74);
                                columns.ConstantColumn(44);
                                columns.ConstantColumn(60);
                                columns.RelativeColumn();
                            });
                            // One row per theme, including the first theme that drives Total; with
                            // no themes the table has no rows.
                            foreach (var row in result.Themes)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(row.Theme).FontSize(8.6f).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text($"{row.Score}点").FontSize(8.4f).FontColor(p.Navy);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(row.Grade).FontSize(8.4f);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(row.Point).FontSize(8.2f).FontColor(p.SubInk);
                            }
                        });
                        block.Item().PaddingTop(6).Text("ひとこと　" + result.Summary).FontSize(8.6f).LineHeight(1.5f).FontColor(p.Ink);
                    });
                }

                // The overflow note is added only when some pairs were cut by Take above.
                if (pairs.Count > MaxPairDetails)
                {
                    column.Item().PaddingTop(12).Text($"※ 組み合わせが多いため、ペア詳細は{MaxPairDetails}組まで掲載しています。全体のご関係は前ページの相性マトリクスをご覧ください。").FontSize(8.4f).FontColor(p.SubInk);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One row per member and one column per year, marking each year's lifetime curve level.
    /// </summary>
    private static void AddTimelinePage(IDocumentContainer container, PdfReportContext ctx, List<(string Name, IReadOnlyList<LifetimeCurvePoint> Points)> timelines, int currentYear)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族の流年カレンダー", $"{currentYear}年から{TimelineYears}年間・誰がいつ吉方と重なりやすい年かをまとめて確認できる一覧");

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(86);
                        // An 86-point name column plus twelve year columns, so every row below
                        // must emit 13 cells.
                        for (var index = 0; index < TimelineYears; index++) columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text("お名前").FontColor(Colors.White).FontSize(7.8f).SemiBold();
                        for (var index = 0; index < TimelineYears; index++)
                            header.Cell().Background(p.Navy).Padding(3).AlignCenter().Text((currentYear + index).ToString()).FontColor(Colors.White).FontSize(7);
                    });
                    for (var index = 0; index < timelines.Count; index++)
                    {
                        var background = index % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(timelines[index].Name).FontSize(8.4f).SemiBold().FontColor(p.Navy);
                        for (var yearOffset = 0; yearOffset < TimelineYears; yearOffset++)
                        {
                            // Matches the exact calendar year; a year with no point prints ―, and
                            // if several points share a year, the first one is used.
                            var point = timelines[index].Points.FirstOrDefault(pt => pt.Year == currentYear + yearOffset);
                            table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3).AlignCenter().Text(point == null ? "―" : LevelSymbol(point.Level))
                                .FontSize(9).FontColor(point != null && point.Level >= 4 ? p.Enji : p.SubInk);
                        }
                    }
                });

                // Explains the five-step symbols; LevelSymbol maps 5 to 2 onto ◎○△▲, and any other
                // level prints ×.
                column.Item().PaddingTop(8).Text("※ ◎○△▲×は、その年の流年中宮の九星の定位・太歳・歳破が、その方の本命卦の吉方に当たる度合いを5段階に数えた独自指標です（一生運気カーブと同じ数え方）。ご家族どうしで重なる年・重ならない年を知り、お互いを労わり合う目安としてご覧ください。")
                    .FontSize(8.4f).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
