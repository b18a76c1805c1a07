/*
 * Draws the nine-square direction board as a 3×3 grid, using brushes that the curve charts share.
 * FengshuiBoard hosts one Grid as its only visual child and rebuilds every cell when its
 * DataContext changes. It reads the presenter from a ShellViewModel, adds one bordered cell per
 * direction at that cell's own row and column, and then adds the life-trigram cell at the center.
 * Only a DataContext change starts a rebuild, so changes inside the same presenter are not picked
 * up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FengshuiPro.Core.Domain;
using FengshuiPro.Presentation.Models;
using FengshuiPro.Presentation.ViewModels;

namespace FengshuiPro.Desktop.Controls;

/// <summary>Colors shared by the board and the curves.</summary>
internal static class ChartColors
{
    public static readonly Brush Ink = New("#1F2430");
    public static readonly Brush Muted = New("#6B7280");
    public static readonly Brush Grid = New("#E6E8EF");
    public static readonly Brush Accent = New("#4F46E5");
    public static readonly Brush AccentSoft = New("#F2F3F9");
    public static readonly Brush Shade = New("#ECEDF1");
    public static readonly Brush Current = New("#E0504F");

    /// <summary>
    /// Parses the hex text into a Color; text that does not parse throws while the static fields
    /// are being initialized.
    /// </summary>
    public static Brush New(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
}

/// <summary>
/// The nine-square flying-star board: eight directions in the outer ring, the life trigram at
/// the center. Renders from the shell's presenter.
/// </summary>
public sealed class FengshuiBoard : Control
{
    private readonly Grid _grid = new();

    public FengshuiBoard()
    {
        // Three star-sized rows and columns split the space equally, so all nine squares stay the
        // same size.
        for (var i = 0; i < 3; i++)
        {
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // There is no template, so the grid is registered by hand as both the visual and the
        // logical child; VisualChildrenCount and GetVisualChild must report this same single
        // child.
        AddVisualChild(_grid);
        AddLogicalChild(_grid);
        DataContextChanged += (_, _) => Redraw();
        MinHeight = 480;
    }

    protected override int VisualChildrenCount => 1;

    /// <summary>
    /// The index is ignored because the count is 1, so only index 0 is ever requested.
    /// </summary>
    protected override Visual GetVisualChild(int index) => _grid;

    protected override Size MeasureOverride(Size constraint)
    {
        // Under unbounded space, such as inside a StackPanel or ScrollViewer, the board falls back
        // to 560 wide and MinHeight tall, so star rows get a finite size; an infinite height gives
        // 480, which is 160 per row.
        var size = new Size(double.IsInfinity(constraint.Width) ? 560 : constraint.Width,
            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _grid.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _grid.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void Redraw()
    {
        // Clearing first keeps repeated context changes from stacking duplicate cells; without a
        // ShellViewModel that has a non-null Presenter the board stays empty.
        _grid.Children.Clear();
        if (DataContext is not ShellViewModel { Presenter: { } p }) return;
        // Placement comes from each cell's GridRow and GridCol, not from the list order; the
        // center is added last, so it is drawn above anything else placed at row 1, column 1.
        foreach (var cell in p.DirectionCells) _grid.Children.Add(BuildDirectionCell(cell));
        _grid.Children.Add(BuildCenter(p));
    }

    private static Border BuildDirectionCell(DirectionCell cell)
    {
        var border = new Border
        {
            BorderBrush = ChartColors.Grid,
            BorderThickness = new Thickness(0.75),
            Background = cell.IsAuspicious ? ChartColors.AccentSoft : ChartColors.Shade,
            Padding = new Thickness(8, 7, 8, 7)
        };
        // Row and column are attached properties, so they take effect once the border is added to
        // the grid.
        Grid.SetRow(border, cell.GridRow);
        Grid.SetColumn(border, cell.GridCol);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = cell.Direction,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChartColors.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = cell.Star + "・" + cell.StarName,
            FontSize = 13,
            Foreground = ChartColors.Ink,
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = cell.RankLabel + "・" + cell.Element,
            FontSize = 11,
            Foreground = ChartColors.Muted,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        // The width cap and wrapping keep long domain text inside the square instead of widening
        // the column.
        stack.Children.Add(new TextBlock
        {
            Text = cell.Domain,
            FontSize = 10,
            Foreground = ChartColors.Muted,
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 150,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        border.Child = stack;
        return border;
    }

    private static Border BuildCenter(ChartPresenter p)
    {
        var border = new Border
        {
            BorderBrush = ChartColors.Ink,
            BorderThickness = new Thickness(1.4),
            Background = Brushes.White,
            Padding = new Thickness(10)
        };
        // The trigram square is always in the middle of the board.
        Grid.SetRow(border, 1);
        Grid.SetColumn(border, 1);
        var gua = p.Chart.Gua;
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // The local helper appends centered, wrapping text to the stack, so the calls below appear
        // top to bottom in call order.
        void centerText(string text, double size, Brush brush, bool bold = false) => stack.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        });
        centerText("本命卦", 11, ChartColors.Muted);
        centerText($"{gua.KuaNumber}・{gua.Trigram.Kanji()}", 22, ChartColors.Ink, true);
        // The home direction is wrapped in full-width brackets under the kua number and trigram.
        centerText("（" + gua.HomeDirection.Kanji() + "）", 12, ChartColors.Ink);
        centerText(gua.Group.Label(), 13, ChartColors.Accent, true);
        centerText("五行 " + gua.Element.Kanji(), 11.5, ChartColors.Muted);
        border.Child = stack;
        return border;
    }
}
