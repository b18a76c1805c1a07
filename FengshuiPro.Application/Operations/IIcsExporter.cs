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

/// <summary>予約一覧の .ics 出力要求（FromDate から Days 日間）。</summary>
public sealed record IcsExportRequest(
    IReadOnlyList<FortuneKit.Application.Practice.AppointmentDto> Appointments,
    DateOnly FromDate,
    int Days,
    string OutputDirectory);

/// <summary>.ics 出力結果。</summary>
public sealed record IcsExportResult(
    string OutputPath,
    long BytesWritten,
    int EventCount,
    DateTimeOffset CreatedAt,
    string Message);
