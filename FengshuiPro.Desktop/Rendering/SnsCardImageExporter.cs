/*
 * Renders a social-media card for an export request into a PNG file and reports its path, pixel
 * size and byte length. Export checks the premium edition first, creates the output folder, maps
 * the size kind to pixels, builds the card element from the calculation engine and the request,
 * names the file, then lays the element out offscreen and rasterizes it.
 */
using System.IO;
using System.Windows;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Services;
using FengshuiPro.Presentation.Navigation;

namespace FengshuiPro.Desktop.Rendering;

public sealed class SnsCardImageExporter : ISnsCardImageExporter
{
    private readonly IFengshuiCalculationEngine _engine;

    public SnsCardImageExporter(IFengshuiCalculationEngine engine) => _engine = engine;

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        // Throws before any directory or file is touched, so a non-premium call leaves the disk
        // unchanged.
        if (!AppEdition.IsPremium) throw new InvalidOperationException(FengshuiProTools.PremiumOnlyMessage("SNS投稿素材スタジオ"));
        Directory.CreateDirectory(request.OutputDirectory);
        // Square gives 1080×1080; every other size kind gives 1080×1920.
        var (width, height) = SizeOf(request.Size);
        var element = SnsCardElementBuilder.Build(_engine, request.ReferenceChart, request.Template, request.Date, request.ColorTheme, request.Profile, width, height);
        var fileName = SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme);
        var path = Path.Combine(request.OutputDirectory, fileName);
        RenderElementToPng(element, path, width, height);
        // The length is read back from disk after the write has finished, so it is the saved
        // file's real size.
        return new SnsCardExportResult(path, width, height, new FileInfo(path).Length);
    }

    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request) =>
        Enumerable.Range(0, 7).Select(day => Export(request with { Date = request.Date.AddDays(day) })).ToList();

    private static (int Width, int Height) SizeOf(SnsCardSizeKind size) => size == SnsCardSizeKind.Square ? (1080, 1080) : (1080, 1920);

    private static void RenderElementToPng(FrameworkElement element, string outputPath, int width, int height)
    {
        // The element is not in any window, so measuring and arranging it here is what gives it a
        // size; rendering it without these steps would give an empty bitmap.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        // At 96 DPI one layout unit is one pixel, so the PNG is exactly width × height pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(element);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create replaces any existing file with the same name.
        using var fs = File.Create(outputPath);
        enc.Save(fs);
    }
}
