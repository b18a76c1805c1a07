using FortuneKit.Application.Operations;
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 九星気学の暦PDF生成要求。
/// </summary>
/// <param name="CustomerName">顧客名。</param>
/// <param name="Year">暦対象年。</param>
/// <param name="Chart">命盤（事前に導出済みのもの）。</param>
/// <param name="OutputDirectory">PDF 出力先ディレクトリ。</param>
/// <param name="Profile">鑑定師情報（null 可）。</param>
/// <param name="IsTrial">体験版 PDF かどうか。</param>
/// <param name="DesignThemeId">外装デザイン分類（null 可）。</param>
public sealed record FengshuiCalendarPdfRequest(
    string CustomerName,
    int Year,
    FengshuiChart Chart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null
);

/// <summary>
/// 暦PDF生成の結果。
/// </summary>
public sealed record FengshuiCalendarPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    System.DateTimeOffset CreatedAt,
    string Message
);
