/*
 * Builds calendar text from the appointment list for the requested span of days and writes it as
 * UTF-8 without a BOM to a timestamped file. It returns the path, the file size and the event
 * count.
 */
using System.Text;
using FengshuiPro.Application.Operations;
using FortuneKit.Pdf;

namespace FengshuiPro.Pdf;

/// <summary>予約一覧から、カレンダーアプリで読み込める .ics を書き出す。</summary>
public sealed class IcsExporter : IIcsExporter
{
    public IcsExportResult Export(IcsExportRequest request)
    {
        // No customer name is involved here, so the folder is checked and created directly instead
        // of through ToolsPdfCommon.Validate.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);

        var build = IcsCalendarBuilder.Build(request.Appointments, request.FromDate, request.Days);
        var path = Path.Combine(
            request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName(
                $"予約カレンダー_{request.FromDate:yyyyMMdd}_{request.Days}日間_{DateTime.Now:yyyyMMdd_HHmmss}.ics"));

        File.WriteAllText(path, build.Content, new UTF8Encoding(false));
        return new IcsExportResult(
            path,
            new FileInfo(path).Length,
            build.EventCount,
            DateTimeOffset.Now,
            $"予約 {build.EventCount} 件をカレンダー形式（.ics）で書き出しました。");
    }
}
