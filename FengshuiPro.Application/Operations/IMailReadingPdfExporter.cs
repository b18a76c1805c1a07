/*
 * Contract exporting an email reading request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// メール鑑定 PDF 出力契約。
/// </summary>
public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}
