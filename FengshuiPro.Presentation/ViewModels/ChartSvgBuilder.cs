/*
 * Builds SVG markup as plain strings for the eight-direction grid, the flying-star grid, a
 * two-person compatibility bar chart and a lifetime fortune curve. The grid methods read only a
 * ChartPresenter's prepared cells and gua, and place each cell at an 8-px margin plus its row or
 * column times 150. The chart methods take their rows or points directly. Every number passes
 * through F and every piece of free text through Esc, and Trunc shortens long text. The images use
 * only rectangles, lines, circles and text in a fixed grey palette.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>
/// チャートのSVG構文を文字列として生成する。WPF非依存のため単体テストできる。
/// </summary>
public static class ChartSvgBuilder
{
    /// <summary>
    /// Ink is for main text and strokes, Sub for secondary text, Line for grid strokes, Shade for
    /// inauspicious cells, and Light for auspicious cells, the flying-star centre, bar tracks and
    /// age bands.
    /// </summary>
    private const string Ink = "#1A1410";
    private const string Sub = "#555555";
    private const string Line = "#CCCCCC";
    private const string Shade = "#E8E8E8";
    private const string Light = "#F7F7F7";

    /// <summary>Build curve SVG constants.</summary>
    public const double CurveWidth = 560;
    public const double CurveHeight = 300;
    /// <summary>
    /// The left margin is the widest because the level labels are right-aligned 8 px left of the
    /// plot; the bottom margin holds the tick numbers, the axis title and the footnote.
    /// </summary>
    public const double CurveLeft = 66;
    public const double CurveRight = 18;
    public const double CurveTop = 44;
    public const double CurveBottom = 62;

    /// <summary>
    /// 出力するSVGの組を返す（八宅盤・玄空飛星盤）。すべて線+文字。
    /// </summary>
    public static IReadOnlyList<string> Build(ChartPresenter presenter)
    {
        // The eight-direction grid always comes first, and the flying-star grid is added only when
        // the presenter has one with cells, so the list holds one or two documents.
        var documents = new List<string> { BaZhaiGridSvg(presenter) };
        if (presenter.HasXuankong && presenter.FlyingStarCells.Count > 0)
        {
            documents.Add(XuankongGridSvg(presenter));
        }
        return documents;
    }

    public static string BaZhaiGridSvg(ChartPresenter p)
    {
        // Three 150-px cells plus an 8-px margin on each side give 466. Column 2 starts at x = 8 +
        // 2 × 150 = 308, and its text is centred at x + 75.
        const double size = 466, cell = 150;
        var sb = new System.Text.StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(size)} {F(size)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(size)}' height='{F(size)}' fill='#FFFFFF'/>");

        foreach (var cellData in p.DirectionCells)
        {
            var x = 8 + cellData.GridCol * cell;
            var y = 8 + cellData.GridRow * cell;
            var fill = cellData.IsAuspicious ? Light : Shade;
            sb.Append($"<rect x='{F(x)}' y='{F(y)}' width='{F(cell)}' height='{F(cell)}' fill='{fill}' stroke='{Line}' stroke-width='1'/>");
            sb.Append($"<text x='{F(x + 75)}' y='{F(y + 30)}' text-anchor='middle' font-size='20' font-weight='bold' fill='{Ink}'>{Esc(cellData.Direction)}</text>");
            sb.Append($"<text x='{F(x + 75)}' y='{F(y + 64)}' text-anchor='middle' font-size='16' fill='{Ink}'>{Esc(cellData.Star)}-{Esc(cellData.StarName)}</text>");
            sb.Append($"<text x='{F(x + 75)}' y='{F(y + 90)}' text-anchor='middle' font-size='14' fill='{Sub}'>{Esc(cellData.RankLabel)}</text>");
            // Domain text longer than 14 characters is cut to 14 plus an
            // ellipsis to fit the small line near the cell bottom.
            sb.Append($"<text x='{F(x + 75)}' y='{F(y + cell - 16)}' text-anchor='middle' font-size='{F(10)}' fill='{Sub}'>{Esc(Trunc(cellData.Domain, 14))}</text>");
        }

        // The centre cell is not in DirectionCells. It is drawn here at 8 + 150 = 158 with a
        // heavier Ink border and holds the gua summary.
        var cx = 158.0;
        var cy = 158.0;
        sb.Append($"<rect x='{F(cx)}' y='{F(cy)}' width='{F(cell)}' height='{F(cell)}' fill='#FFFFFF' stroke='{Ink}' stroke-width='1.5'/>");
        var gua = p.Chart.Gua;
        var lines = new[]
        {
            $"卦 {gua.KuaNumber}-{gua.Trigram.Kanji()}",
            "定位 " + gua.HomeDirection.Kanji(),
            gua.Group.Label(),
            "五行-" + gua.Element.Kanji(),
        };
        // The bold first line sits at 200 and advances 30, and the rest advance 26, giving 230,
        // 256 and 282, all above the cell bottom at 308.
        var ly = cy + 42;
        for (var i = 0; i < lines.Length; i++)
        {
            var bold = i == 0;
            sb.Append($"<text x='{F(cx + 75)}' y='{F(ly)}' text-anchor='middle' font-size='{(bold ? 22 : 14)}' font-weight='{(bold ? "bold" : "normal")}' fill='{Ink}'>{Esc(lines[i])}</text>");
            ly += bold ? 30 : 26;
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string XuankongGridSvg(ChartPresenter p)
    {
        const double size = 466, cell = 150;
        var sb = new System.Text.StringBuilder();
        // The canvas is 26 px taller than the square grid to leave room for the star legend at y =
        // 484.
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(size)} {F(size + 26)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(size)}' height='{F(size + 26)}' fill='#FFFFFF'/>");
        foreach (var cellData in p.FlyingStarCells)
        {
            var x = 8 + cellData.GridCol * cell;
            var y = 8 + cellData.GridRow * cell;
            sb.Append($"<rect x='{F(x)}' y='{F(y)}' width='{F(cell)}' height='{F(cell)}' fill='{(cellData.IsCenter ? Light : "#FFFFFF")}' stroke='{Line}' stroke-width='1'/>");
            sb.Append($"<text x='{F(x + 8)}' y='{F(y + 20)}' font-size='12' fill='{Sub}'>{Esc(cellData.Position)}</text>");
            // The mountain star sits on the left at x + 24 and the facing star on the right at x +
            // 126, with the base star larger and bold below them, matching the legend line.
            sb.Append($"<text x='{F(x + 24)}' y='{F(y + 75)}' text-anchor='middle' font-size='20' fill='{Ink}'>{cellData.MountainStar}</text>");
            sb.Append($"<text x='{F(x + cell - 24)}' y='{F(y + 75)}' text-anchor='middle' font-size='20' fill='{Ink}'>{cellData.FacingStar}</text>");
            sb.Append($"<text x='{F(x + 75)}' y='{F(y + cell - 24)}' text-anchor='middle' font-size='26' font-weight='bold' fill='{Ink}'>{cellData.BaseStar}</text>");
        }
        sb.Append($"<text x='{F(8)}' y='{F(size + 18)}' font-size='11' fill='{Sub}'>左-山星  中-運星  右-向星</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string CompatibilitySvg(
        string nameA,
        string nameB,
        IReadOnlyList<CompatibilityScoreRow> themes)
    {
        const double width = 460, rowH = 40, left = 12.0, barLeft = 90.0, barW = 280.0, top = 50.0;
        // The height grows by 40 per theme: for example, five themes give 50 + 5 × 40 + 24 = 274.
        var height = top + themes.Count * rowH + 24;
        var sb = new System.Text.StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(16)}' y='28' font-size='14' font-weight='bold' fill='{Ink}'>{Esc(Trunc(nameA, 8))} x {Esc(Trunc(nameB, 8))}</text>");
        for (var i = 0; i < themes.Count; i++)
        {
            var row = themes[i];
            var y = top + i * rowH;
            sb.Append($"<text x='{F(left)}' y='{F(y + 16)}' font-size='12' fill='{Ink}'>{Esc(Trunc(row.Theme, 5))}</text>");
            sb.Append($"<rect x='{F(barLeft)}' y='{F(y + 4)}' width='{F(barW)}' height='16' fill='{Light}' stroke='{Line}' stroke-width='0.6'/>");
            // The bar length is the score clamped to 0–100 and scaled to 280 px, so 75 gives 210;
            // the printed number is the unclamped score.
            var bw = barW * Math.Clamp(row.Score, 0, 100) / 100.0;
            sb.Append($"<rect x='{F(barLeft)}' y='{F(y + 4)}' width='{F(bw)}' height='16' fill='{Sub}'/>");
            sb.Append($"<text x='{F(barLeft + barW + 8)}' y='{F(y + 16)}' font-size='11' fill='{Ink}'>{row.Score}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string LifetimeCurveSvg(IReadOnlyList<LifetimeCurvePoint> points)
    {
        // These equal CurveWidth minus CurveLeft and CurveRight (476) and CurveHeight minus
        // CurveTop and CurveBottom (194).
        const double plotW = CurveWidth - CurveLeft - CurveRight;
        const double plotH = CurveHeight - CurveTop - CurveBottom;
        var sb = new System.Text.StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(CurveWidth)} {F(CurveHeight)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(CurveWidth)}' height='{F(CurveHeight)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(CurveLeft)}' y='24' font-size='14' font-weight='bold' fill='{Ink}'>一生運気カーブ\u3000独自指標（一致度1〜5）</text>");

        // 偶数の年齢期を薄く帯にする
        for (var i = 0; i < 11; i++)
        {
            // Even-numbered age blocks get a light band from their start age to the age after
            // their end, capped at 100; odd blocks are skipped after the lookup.
            var (age, end) = FengshuiLifetimeReport.BlockAges(i);
            if (i % 2 != 0) continue;
            // Every result of Plot has CurveLeft and CurveTop added to it. Level 5 is passed here
            // only because the y value is discarded.
            var (bx, _) = FengshuiLifetimeCurve.Plot(age, 5, plotW, plotH);
            var (ex, _) = FengshuiLifetimeCurve.Plot(Math.Min(end + 1, 100), 5, plotW, plotH);
            sb.Append($"<rect x='{F(CurveLeft + bx)}' y='{F(CurveTop)}' width='{F(ex - bx)}' height='{F(plotH)}' fill='{Light}'/>");
        }
        for (var lv = 5; lv >= 1; lv--)
        {
            // Gridlines run from level 5 down to 1, each labelled right-aligned just left of the
            // plot; age 0 is passed because only y is used.
            var (_, y) = FengshuiLifetimeCurve.Plot(0, lv, plotW, plotH);
            sb.Append($"<line x1='{F(CurveLeft)}' y1='{F(CurveTop + y)}' x2='{F(CurveLeft + plotW)}' y2='{F(CurveTop + y)}' stroke='{Line}' stroke-width='1'/>");
            sb.Append($"<text x='{F(CurveLeft - 8)}' y='{F(CurveTop + y + 4)}' text-anchor='end' font-size='11' fill='{Sub}'>{Esc(FengshuiLifetimeCurve.LevelLabel(lv))}</text>");
        }
        for (var age = 0; age <= 100; age += 10)
        {
            var (x, _) = FengshuiLifetimeCurve.Plot(age, 1, plotW, plotH);
            sb.Append($"<line x1='{F(CurveLeft + x)}' y1='{F(CurveTop + plotH)}' x2='{F(CurveLeft + x)}' y2='{F(CurveTop + plotH + 4)}' stroke='{Sub}' stroke-width='1'/>");
            sb.Append($"<text x='{F(CurveLeft + x)}' y='{F(CurveTop + plotH + 17)}' text-anchor='middle' font-size='10' fill='{Sub}'>{age}</text>");
        }
        sb.Append($"<text x='{F(CurveLeft + plotW / 2)}' y='{F(CurveTop + plotH + 34)}' text-anchor='middle' font-size='11' fill='{Sub}'>年齢（歳）</text>");

        // 年齢期の平均（太線）
        var blocks = FengshuiLifetimeCurve.BlockAverages(points);
        var block = new System.Text.StringBuilder();
        // Each block becomes a horizontal segment at its average level, from its start age to its
        // end age. The first point uses M and later ones L, so neighbouring blocks are joined into
        // one path, and an empty block list leaves the path data empty.
        foreach (var bl in blocks)
        {
            var (sx, sy) = FengshuiLifetimeCurve.Plot(bl.StartAge, bl.AverageLevel, plotW, plotH);
            var (ex, _) = FengshuiLifetimeCurve.Plot(bl.EndAge, bl.AverageLevel, plotW, plotH);
            block.Append(block.Length == 0 ? "M" : "L")
                .Append($"{F(CurveLeft + sx)},{F(CurveTop + sy)} L{F(CurveLeft + ex)},{F(CurveTop + sy)} ");
        }
        sb.Append($"<path d='{block.ToString().Trim()}' fill='none' stroke='{Sub}' stroke-width='3' stroke-linejoin='round' stroke-opacity='0.55'/>");

        // 年単位（細線）
        var pts = string.Join(" ", points.Select(p =>
        {
            var (x, y) = FengshuiLifetimeCurve.Plot(p.Age, p.Level, plotW, plotH);
            return F(CurveLeft + x) + "," + F(CurveTop + y);
        }));
        sb.Append($"<polyline points='{pts}' fill='none' stroke='{Ink}' stroke-width='1.2' stroke-linejoin='round'/>");
        // Yearly points are small circles, filled with Ink at level 4 or higher and hollow below
        // that.
        foreach (var p in points)
        {
            var (x, y) = FengshuiLifetimeCurve.Plot(p.Age, p.Level, plotW, plotH);
            var fill = p.Level >= 4 ? Ink : "#FFFFFF";
            sb.Append($"<circle cx='{F(CurveLeft + x)}' cy='{F(CurveTop + y)}' r='2.2' fill='{fill}' stroke='{Ink}' stroke-width='0.8'/>");
        }
        // At CurveTop + plotH + 54 = 292, the footnote still fits inside the 300-px canvas.
        sb.Append($"<text x='{F(CurveLeft)}' y='{F(CurveTop + plotH + 54)}' font-size='10' fill='{Sub}'>細線と点＝各年\u3000太線＝年齢期（9年）ごとの平均</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator a period whatever the machine's locale. At
    /// most one decimal is printed, so 158.0 becomes 158 and 2.2 stays 2.2.
    /// </summary>
    private static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string, and ampersands are replaced first so the entities added for
    /// &lt; and &gt; are not escaped a second time.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Keeps the first max characters and appends an ellipsis, so an 11-character name with max 8
    /// shows 8 characters followed by "…".
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
