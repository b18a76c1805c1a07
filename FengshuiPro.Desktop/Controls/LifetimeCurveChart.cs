/*
 * Draws the lifetime curve on a Canvas, in this order from back to front: alternating nine-year
 * shaded bands, five level grid lines with labels, age ticks every ten years, a muted segment for
 * each block's average level, the polyline through the points, and a dot per point with a tooltip.
 * FengshuiLifetimeCurve.Plot gives every position relative to the plot area, and the left and top
 * margins are added afterwards. Unlike the other charts, this one listens to the shell's
 * PropertyChanged, so a recalculation redraws the chart without a DataContext change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FengshuiPro.Application.Operations;
using FengshuiPro.Presentation.ViewModels;

namespace FengshuiPro.Desktop.Controls;

/// <summary>
/// The whole-life fortune curve — a continuous five-level polyline over age 0 to 100 with faint
/// nine-year block guide bands. Reads the shell's <see cref="ShellViewModel.LifetimeCurvePoints"/>;
/// every point carries its own caption as a tooltip.
/// </summary>
public sealed class LifetimeCurveChart : Control
{
    /// <summary>
    /// Keeps the current shell so its handler can be detached when the DataContext changes.
    /// </summary>
    private ShellViewModel? _shell;
    private readonly Canvas _canvas = new();

    public LifetimeCurveChart()
    {
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += OnDataContextChanged;
        SizeChanged += (_, _) => Redraw();
        MinHeight = 300;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        var size = new Size(
            double.IsInfinity(constraint.Width) ? 760 : constraint.Width,
            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        Redraw();
        return arrangeBounds;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous shell first stops an old shell from driving redraws and
        // keeping this control referenced.
        if (_shell is not null) _shell.PropertyChanged -= OnShellPropertyChanged;
        _shell = DataContext as ShellViewModel;
        if (_shell is not null) _shell.PropertyChanged += OnShellPropertyChanged;
        Redraw();
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the curve points triggers a redraw; other shell properties are ignored.
        if (e.PropertyName != nameof(ShellViewModel.LifetimeCurvePoints)) return;
        // Shell recalculation may set this from a non-UI path; marshal back to the dispatcher.
        Dispatcher.Invoke(Redraw);
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        var points = _shell?.LifetimeCurvePoints;
        // A missing shell or an empty point list leaves the canvas blank.
        if (points is null || points.Count == 0) return;

        var width = ActualWidth <= 0 ? 760 : ActualWidth;
        var height = ActualHeight <= 0 ? MinHeight : ActualHeight;
        // The wide left margin leaves room for the text level labels.
        const double left = 74, right = 18, top = 14, bottom = 44;
        var plotWidth = width - left - right;
        var plotHeight = height - top - bottom;

        // Faint vertical bands every other block of nine, drawn first so the grid lines and
        // curve stay in front.
        for (var block = 0; block < FengshuiLifetimeReport.BlockCount; block += 2)
        {
            var (startAge, endAge) = FengshuiLifetimeReport.BlockAges(block);
            // Only the x of each Plot result is used; the level passed does not matter for the
            // bands.
            var (startX, _) = FengshuiLifetimeCurve.Plot(startAge, 5, plotWidth, plotHeight);
            // The band ends at the start of the age after the block's last age, so it covers that
            // final year, and it is capped at age 100 where the axis ends.
            var (endX, _) = FengshuiLifetimeCurve.Plot(Math.Min(endAge + 1, FengshuiLifetimeCurve.LastAge), 5, plotWidth, plotHeight);
            AddRect(left + startX, top, endX - startX, plotHeight, ChartColors.AccentSoft);
        }

        foreach (var level in new[] { 5, 4, 3, 2, 1 })
        {
            // Age 0 is used only to get each level's y position.
            var (_, y) = FengshuiLifetimeCurve.Plot(0, level, plotWidth, plotHeight);
            AddLine(left, top + y, left + plotWidth, top + y, ChartColors.Grid, 1, 1);
            // Moving the label up 8 units centers it roughly on its grid line.
            AddText(FengshuiLifetimeCurve.LevelLabel(level), 4, top + y - 8, 11, ChartColors.Muted);
        }
        // Ages are a continuous 0–100 axis; tick every 10 so the axis is easy to scan.
        for (var age = FengshuiLifetimeCurve.FirstAge; age <= FengshuiLifetimeCurve.LastAge; age += 10)
        {
            var (x, _) = FengshuiLifetimeCurve.Plot(age, 1, plotWidth, plotHeight);
            AddLine(left + x, top + plotHeight, left + x, top + plotHeight + 4, ChartColors.Muted, 1, 1);
            AddText(age.ToString(), left + x - 7, top + plotHeight + 6, 10, ChartColors.Muted);
        }
        AddText("年齢（歳）", left + plotWidth / 2 - 24, top + plotHeight + 24, 11, ChartColors.Muted);

        // Guide bands per 9-age block — the block's average level as a muted horizontal segment
        // behind the curve; the curve carries the specific ages.
        foreach (var block in FengshuiLifetimeCurve.BlockAverages(points))
        {
            var (x1, y) = FengshuiLifetimeCurve.Plot(block.StartAge, block.AverageLevel, plotWidth, plotHeight);
            var (x2, _) = FengshuiLifetimeCurve.Plot(block.EndAge, block.AverageLevel, plotWidth, plotHeight);
            // Thick (3) and semi-transparent (0.55), so the average reads as a background guide
            // beneath the thin curve.
            AddLine(left + x1, top + y, left + x2, top + y, ChartColors.Muted, 3, 0.55);
        }

        // The polyline is added after the bands and grid, so it is drawn over them; the dots come
        // after it, so they sit on the line.
        var line = new Polyline { Stroke = ChartColors.Ink, StrokeThickness = 1.2, StrokeLineJoin = PenLineJoin.Round };
        foreach (var point in points)
        {
            var (x, y) = FengshuiLifetimeCurve.Plot(point.Age, point.Level, plotWidth, plotHeight);
            line.Points.Add(new Point(left + x, top + y));
        }
        _canvas.Children.Add(line);

        foreach (var point in points)
        {
            var (x, y) = FengshuiLifetimeCurve.Plot(point.Age, point.Level, plotWidth, plotHeight);
            var dot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = point.Level >= 4 ? ChartColors.Ink : Brushes.White,
                Stroke = ChartColors.Ink,
                StrokeThickness = 0.8,
                ToolTip = point.Detail
            };
            // Shifting by half the 5-unit diameter centers each dot on its point.
            Canvas.SetLeft(dot, left + x - 2.5);
            Canvas.SetTop(dot, top + y - 2.5);
            _canvas.Children.Add(dot);
        }
    }

    private void AddRect(double x, double y, double width, double height, Brush fill)
    {
        // Negative sizes are clamped to zero because a shape rejects a negative Width or Height.
        var rect = new Rectangle { Width = Math.Max(width, 0), Height = Math.Max(height, 0), Fill = fill };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        _canvas.Children.Add(rect);
    }

    private void AddLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness, double opacity = 1)
    {
        _canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness, Opacity = opacity });
    }

    private void AddText(string text, double x, double y, double size, Brush foreground)
    {
        var block = new TextBlock { Text = text, FontSize = size, Foreground = foreground };
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        _canvas.Children.Add(block);
    }
}
