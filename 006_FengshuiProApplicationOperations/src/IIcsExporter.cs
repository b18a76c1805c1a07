/*
 * Contract producing an ICS calendar file result from an export request.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// ICS（カレンダー）ファイルの出力契約。
/// </summary>
public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}
