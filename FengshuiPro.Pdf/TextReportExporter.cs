/*
 * Writes a client's reading to a new timestamped file in the output folder, as RTF or plain text
 * depending on the request format. It returns the path, the file size, the time and a Japanese
 * status message.
 */
using System.Text;
using FengshuiPro.Application.Operations;
using FortuneKit.Pdf;

namespace FengshuiPro.Pdf;

/// <summary>鑑定文を、Officeで開ける RTF または TXT として書き出す。</summary>
public sealed class TextReportExporter : ITextReportExporter
{
    public TextReportExportResult Export(TextReportExportRequest request)
    {
        ToolsPdfCommon.Validate(request.CustomerName, request.OutputDirectory);

        // Any format other than Rtf is written as plain text.
        var isRtf = request.Format == TextReportFormat.Rtf;
        var text = isRtf
            ? RtfReportBuilder.Build(request)
            : PlainTextReportBuilder.Build(request);
        var extension = isRtf ? "rtf" : "txt";
        // The timestamp has one-second resolution, so two exports for the same customer within one
        // second get the same name, and WriteAllText replaces the earlier file.
        var path = Path.Combine(
            request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName(
                $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定文.{extension}"));

        // RTFはBOMなし、TXTはBOM付きのUTF-8で保存する。
        File.WriteAllText(path, text, isRtf ? new UTF8Encoding(false) : new UTF8Encoding(true));

        return new TextReportExportResult(
            path,
            new FileInfo(path).Length,
            DateTimeOffset.Now,
            isRtf
                ? "Wordで開けるリッチテキスト（.rtf）を作成しました。"
                : "整形テキスト（.txt）を作成しました。");
    }
}
