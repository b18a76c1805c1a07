/*
 * Describes a PDF report request and the two ways it is rendered. IReadingReportExporter writes a
 * file and reports its path, size and creation time. IReadingReportPreviewer returns one PNG byte
 * array per page without writing a file. ExportPdfReportUseCase only forwards the request and
 * token to the injected exporter, so all checks and file handling happen there.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定書の種類。Annual/Detail/AnnualFortune と BaZhai/Bazhai/Company は同じ帳票の別名。</summary>
public enum ReportExportKind
{
    Standard,
    Summary,
    AnnualFortune,
    /// <summary>
    /// An alias shares its target's value, so a switch or comparison cannot tell Annual, Detail and
    /// AnnualFortune apart, and a member inserted above shifts every implicit value after it.
    /// </summary>
    Annual = AnnualFortune,
    Detail = AnnualFortune,
    /// <summary>
    /// Bazhai follows Detail, whose value is 2, so it takes 3; Compatibility follows Company (3)
    /// and takes 4.
    /// </summary>
    Bazhai,
    BaZhai = Bazhai,
    Company = Bazhai,
    Compatibility,
}

/// <summary>鑑定書 PDF の出力依頼。</summary>
public sealed record ReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    ReportExportKind Kind,
    PractitionerProfile? Profile = null,
    IReadOnlyList<string>? ChartSvgs = null,
    bool IsTrial = false,
    string? DesignThemeId = null,
    string? BirthOldCalendar = null,
    string? DayCalendarSvg = null,
    string? DayCalendarTitle = null);

/// <summary>出力結果（書いたパス・バイト数・作成時刻・メッセージ）。</summary>
public sealed record ReportExportResultDto(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>ファイルを書かずにページごとの PNG を返すプレビュー。</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>登録された鑑定書エクスポーターで PDF を書く。</summary>
public sealed class ExportPdfReportUseCase
{
    private readonly IReadingReportExporter _exporter;

    public ExportPdfReportUseCase(IReadingReportExporter exporter) => _exporter = exporter;

    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default) =>
        _exporter.ExportAsync(request, cancellationToken);
}
