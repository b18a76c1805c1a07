/*
 * The main window: the sidebar of the shell's screens and, beside it, the panel or view of the
 * selected screen; App calls it to open a tab and to render the window into a PNG file.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Presentation.ViewModels;

namespace FengshuiPro.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
        shell.PropertyChanged += OnShellChanged;
        ShowScreen(shell);
    }

    public void RequestChartTab(int index) => ChartTabs.SelectedIndex = Math.Clamp(index, 0, ChartTabs.Items.Count - 1);

    public void RequestPracticeTab(int index) => Practice.SelectTab(index);

    public void RequestCompatibilityTab(int index) => CompatibilityTabs.SelectedIndex = Math.Clamp(index, 0, CompatibilityTabs.Items.Count - 1);

    /// <summary>ウィンドウを画面に出さずに描画し、PNG として保存する。</summary>
    public void RenderToPng(string path, double height)
    {
        var content = (FrameworkElement)Content;
        content.Measure(new Size(Width, height));
        content.Arrange(new Rect(0, 0, Width, height));
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Width, (int)height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.SelectedScreen)) ShowScreen((ShellViewModel)sender!);
        if (e.PropertyName == nameof(ShellViewModel.Presenter))
        {
            // The board and the curve redraw only on a DataContext change, so a new chart re-sets it.
            foreach (var chart in new FrameworkElement[] { Board, Curve })
            {
                chart.DataContext = null;
                chart.DataContext = sender;
            }
        }
    }

    /// <summary>
    /// Shows the child whose Tag names the selected screen. Tags are compared as enum values, since
    /// AppScreen has aliases (Diagnostics = FirstRunDiagnostics, …) and ToString may give either.
    /// </summary>
    private void ShowScreen(ShellViewModel shell)
    {
        var screen = shell.SelectedScreen;
        foreach (FrameworkElement child in ScreenHost.Children)
        {
            var shown = ((string)child.Tag).Split(' ').Any(tag => Enum.TryParse<AppScreen>(tag, out var s) && s == screen);
            child.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        }
        if (screen is AppScreen.ChartWorkbench or AppScreen.ChartDetails or AppScreen.FortuneCycles)
        {
            RequestChartTab(screen == AppScreen.ChartWorkbench ? 0 : 1);
        }
        RuleSetSettings.SelectTabFor(screen);
        if (screen == AppScreen.MasterDataManagement) RuleSetSettings.RuleSetTabs.SelectedIndex = 1;
    }
}
