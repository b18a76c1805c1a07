/*
 * Contract exporting a preparation sheet request as a PDF result.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 事前準備シート PDF の出力契約。
/// </summary>
public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}

/// <summary>鑑定準備シート PDF の出力要求。</summary>
public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetAppointmentInput> Appointments,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>鑑定準備シート PDF の出力結果。</summary>
public sealed record PrepSheetPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
