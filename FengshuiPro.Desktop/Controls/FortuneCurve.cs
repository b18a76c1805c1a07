/*
 * Draws the presenter's annual rows as a bar chart on a Canvas, scaled so that nine-star value 9
 * fills the plot height. Grid lines at 9, 6 and 3 are drawn first. Then, for each row, a bar, its
 * star label above it and its year label in the bottom strip are drawn, and the current year's row
 * is highlighted. The whole canvas is cleared and rebuilt on each DataContext change, size change
 * and arrange pass.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FengshuiPro.Presentation.Models;
using FengshuiPro.Presentation.ViewModels;

namespace FengshuiPro.Desktop.Controls;

/// <summary>
/// Bar chart of the current nine-year annual-fortune cycle, one bar per year, the year's
/// nine-star number as height and label. Rendered with WPF shape primitives.
/// </summary>
public sealed class FortuneCurve : Control
{
    /// <summary>
    /// Margins around the plot area; BottomLabelHeight reserves the strip under the bars for the
    /// year labels.
    /// </summary>
    private const double LeftPad = 26, RightPad = 14, TopPad = 18, BottomLabelHeight = 44;

    private readonly Canvas _canvas = new();

    public FortuneCurve()
    {
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += (_, _) => Redraw();
        SizeChanged += (_, _) => Redraw();
        MinHeight = 220;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        var size = new Size(
            double.IsInfinity(constraint.Width) ? 640 : constraint.Width,
            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        // Rebuilding on every arrange, as well as on SizeChanged, keeps the bars matched to the
        // latest layout size.
        Redraw();
        return arrangeBounds;
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        // A blank canvas is left when there is no presenter or there are no rows, which also
        // avoids dividing by a zero row count below.
        if (DataContext is not ShellViewModel { Presenter: { } p } || p.AnnualRows.Count == 0) return;

        // Before the first layout the actual size is 0, so the same defaults as MeasureOverride
        // are used.
        var width = ActualWidth <= 0 ? 640 : ActualWidth;
        var height = ActualHeight <= 0 ? MinHeight : ActualHeight;
        var plotWidth = width - LeftPad - RightPad;
        var plotHeight = height - TopPad - BottomLabelHeight;

        // Horizontal grid lines at three nine-star levels.
        foreach (var level in new[] { 9, 6, 3 })
        {
            // With height 220 the plot height is 220 − 18 − 44 = 158, so level 6 sits at y = 18 +
            // 158 × (1 − 6/9) ≈ 70.7.
            var y = TopPad + plotHeight * (1 - level / 9.0);
            _canvas.Children.Add(new Line { X1 = LeftPad, Y1 = y, X2 = width - RightPad, Y2 = y, Stroke = ChartColors.Grid, StrokeThickness = 1 });
            var label = new TextBlock { Text = level.ToString(), FontSize = 9.5, Foreground = ChartColors.Muted };
            // The label is measured with unlimited space to get its natural height, which is used
            // to center it on the line.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, 4);
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
            _canvas.Children.Add(label);
        }

        var rows = p.AnnualRows;
        // With width 640 the plot is 600 wide; with 9 rows each slot is about 66.7, and the bar is
        // min(40, 36) = 36 wide.
        var slotWidth = plotWidth / rows.Count;
        var barWidth = Math.Min(slotWidth * 0.6, 36);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Non-numeric star text gives a zero-height bar, and numbers outside 0–9 are clamped;
            // the label still shows the raw text.
            var starValue = int.TryParse(row.CenterStar, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? Math.Clamp(n, 0, 9)
                : 0;
            var cx = LeftPad + slotWidth * i + slotWidth / 2;
            var barHeight = plotHeight * (starValue / 9.0);
            var barTop = TopPad + plotHeight - barHeight;

            var bar = new Rectangle
            {
                Width = barWidth,
                Height = Math.Max(barHeight, 1),
                Fill = row.IsCurrent ? ChartColors.Current : ChartColors.Accent,
                RadiusX = 2,
                RadiusY = 2
            };
            _canvas.Children.Add(bar);
            Canvas.SetLeft(bar, cx - barWidth / 2);
            Canvas.SetTop(bar, barTop);

            var star = new TextBlock
            {
                Text = row.CenterStar,
                FontSize = 11,
                Foreground = row.IsCurrent ? ChartColors.Current : ChartColors.Ink,
                FontWeight = row.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal
            };
            star.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(star, cx - star.DesiredSize.Width / 2);
            // The star label sits 18 units above the bar top.
            Canvas.SetTop(star, barTop - 18);
            _canvas.Children.Add(star);

            var year = new TextBlock
            {
                Text = row.Year,
                FontSize = 10,
                Foreground = row.IsCurrent ? ChartColors.Ink : ChartColors.Muted,
                FontWeight = row.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal
            };
            year.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Clamped so the first and last year labels are not cut off at the canvas edges.
            Canvas.SetLeft(year, Math.Clamp(cx - year.DesiredSize.Width / 2, 0, width - year.DesiredSize.Width));
            Canvas.SetTop(year, height - BottomLabelHeight + 8);
            _canvas.Children.Add(year);
        }
    }
}
