/*
 * Flattens a computed chart into fixed strings and row and cell arrays once, in the constructor,
 * so screen, print, SVG and CSV output all read the same snapshot. Labels come from the chart's
 * input, gua and profile. The eight-direction data feeds two tables and a 3×3 grid, the annual
 * list feeds rows flagged for the current year, and the optional flying-star chart feeds a second
 * grid. Both grids use one direction-to-cell map: the eight-direction grid leaves the centre
 * empty, while the flying-star grid puts its centre palace there. Without a flying-star chart the
 * related properties hold a prompt text and an empty list instead of null.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Presentation.Models;
using FortuneKit.Domain;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>
/// <see cref="FengshuiChart"/> を画面・印刷・SVG・CSV で使い回す表示用データへ変換する。
/// ViewModel を持たない純粋な変換のため、UI テストなしで検証できる。
/// </summary>
public sealed class ChartPresenter
{
    public ChartPresenter(FengshuiChart chart)
    {
        Chart = chart;
        var input = chart.Input;
        var gua = chart.Gua;

        // The birth date uses a fixed yyyy/MM/dd pattern, and any gender value other than male or
        // female falls back to the unspecified label instead of failing.
        HeaderLine = $"{input.DisplayName} 様（{input.BirthDate:yyyy/MM/dd}・{GenderLabel(input.Gender)}）";
        KuaLabel = $"本命卦 {gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）";
        GroupLabel = gua.Group.Label();
        ElementLabel = $"五行 {gua.Element.Kanji()}";
        KuaReading = gua.Trigram.Reading();
        BoundaryNote = gua.BoundaryNote;
        RuleSetLabel = chart.Profile.DisplayName;
        MasterVersion = chart.MasterVersion;

        var baZhai = chart.BaZhai;
        BestLabel = $"生気（最良）：{baZhai.Best.Direction.Kanji()}";
        WorstLabel = $"絶命（最凶）：{baZhai.Worst.Direction.Kanji()}";
        // Warnings are joined with newlines into one block, so an empty list gives an empty
        // string; HasWarnings reads the live count instead.
        WarningsText = string.Join("\n", chart.Warnings);

        // Rows are sorted by the numeric value of the direction enum, so the table order does not
        // depend on the order the chart lists them in.
        DirectionRows = baZhai.Directions
            .OrderBy(d => (int)d.Direction)
            .Select(d => new DirectionRow(
                d.Direction.Kanji(), d.Star.Kanji(), d.Star.StarName(), d.Star.RankLabel(),
                d.Star.Element().Kanji(), d.Star.DomainText(), d.IsAuspicious))
            .ToArray();
        AuspiciousRows = baZhai.FourAuspicious
            .Select(d => new FortuneDirectionRow(d.Direction.Kanji(), d.Star.Kanji(), d.Star.RankLabel(), d.Star.DomainText()))
            .ToArray();
        InauspiciousRows = baZhai.FourInauspicious
            .Select(d => new FortuneDirectionRow(d.Direction.Kanji(), d.Star.Kanji(), d.Star.RankLabel(), d.Star.DomainText()))
            .ToArray();
        // Only directions present in DirectionGrid become cells, and each cell records whether it
        // is the home direction so the view can mark it.
        DirectionCells = baZhai.Directions
            .Where(d => DirectionGrid.ContainsKey(d.Direction))
            .Select(d =>
            {
                var (row, col) = DirectionGrid[d.Direction];
                return new DirectionCell(
                    row, col,
                    d.Direction.Kanji(), d.Star.Kanji(), d.Star.StarName(), d.Star.RankLabel(),
                    d.Star.Element().Kanji(), d.Star.DomainText(), d.IsAuspicious,
                    d.Direction == gua.HomeDirection);
            })
            .ToArray();

        // The year is read once here, so the current-year highlight is fixed when the presenter is
        // built.
        var thisYear = DateTime.Now.Year;
        AnnualRows = chart.Annuals
            .Select(a => new AnnualFortuneRow(
                $"{a.Year}年", a.CenterStar.ToString(),
                a.GrandDukeDirection.Kanji(), a.YearBreakerDirection.Kanji(),
                a.HighlightDirection.Kanji(), a.HighlightStar.Kanji(),
                a.Note, a.Year == thisYear))
            .ToArray();

        if (chart.Xuankong is { } xk)
        {
            HasXuankong = true;
            XuankongLabel = xk.FacingLabel;
            XuankongNotesText = string.Join("\n", xk.Notes);
            FlyingStarCells = xk.Palaces
                .Select(p =>
                {
                    // The centre palace has no direction and goes to the middle cell; every other
                    // palace must carry a direction, because reading Value on a null one throws.
                    var (row, col) = p.IsCenter
                        ? (1, 1)
                        : PalaceGrid[p.Direction!.Value];
                    return new FlyingStarCell(
                        row, col, p.PositionLabel, p.BaseStar, p.MountainStar, p.FacingStar, p.IsCenter);
                })
                .ToArray();
        }
        else
        {
            HasXuankong = false;
            // The cells stay empty in this case, so ChartSvgBuilder.Build leaves out the
            // flying-star grid.
            XuankongLabel = "家の向きと入居年を入れると玄空飛星盤を作成できます（看板機能）。";
            XuankongNotesText = "";
            FlyingStarCells = [];
        }
    }

    public FengshuiChart Chart { get; }

    public string HeaderLine { get; }
    public string KuaLabel { get; }
    public string GroupLabel { get; }
    public string ElementLabel { get; }
    public string KuaReading { get; }
    public string BoundaryNote { get; }
    public string RuleSetLabel { get; }
    public string MasterVersion { get; }
    public string BestLabel { get; }
    public string WorstLabel { get; }
    public string WarningsText { get; }
    /// <summary>
    /// Computed from the chart on each read, unlike the text snapshots set in the constructor.
    /// </summary>
    public bool HasWarnings => Chart.Warnings.Count > 0;

    public IReadOnlyList<DirectionRow> DirectionRows { get; }
    public IReadOnlyList<FortuneDirectionRow> AuspiciousRows { get; }
    public IReadOnlyList<FortuneDirectionRow> InauspiciousRows { get; }
    public IReadOnlyList<DirectionCell> DirectionCells { get; }
    public IReadOnlyList<AnnualFortuneRow> AnnualRows { get; }

    public bool HasXuankong { get; }
    public string XuankongLabel { get; }
    public string XuankongNotesText { get; }
    public IReadOnlyList<FlyingStarCell> FlyingStarCells { get; }

    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男性",
        Gender.Female => "女性",
        _ => "性別未指定",
    };

    // 3×3 の八宅盤グリッド位置（中宮は描画しない）。
    private static readonly Dictionary<Direction8, (int Row, int Col)> DirectionGrid = new()
    {
        [Direction8.Northwest] = (0, 0), [Direction8.North] = (0, 1), [Direction8.Northeast] = (0, 2),
        [Direction8.West] = (1, 0), [Direction8.East] = (1, 2),
        [Direction8.Southwest] = (2, 0), [Direction8.South] = (2, 1), [Direction8.Southeast] = (2, 2),
    };

    // 玄空飛星盤も同じ3×3盤の配置を使う。
    private static readonly Dictionary<Direction8, (int Row, int Col)> PalaceGrid = DirectionGrid;
}
