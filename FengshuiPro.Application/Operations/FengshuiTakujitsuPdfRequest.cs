using FortuneKit.Application.Operations;
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 九星気学の御出かけ日和（宅日PDF）生成要求。
/// </summary>
/// <param name="CustomerName">顧客名。</param>
/// <param name="FromDate">起算日（宅日として洗う開始日）。</param>
/// <param name="Days">何日分を対象にするか。</param>
/// <param name="Chart">命盤。</param>
/// <param name="OutputDirectory">PDF 出力先ディレクトリ。</param>
/// <param name="Purpose">用途分類（null 可）。</param>
/// <param name="Profile">鑑定師情報（null 可）。</param>
/// <param name="IsTrial">体験版 PDF かどうか。</param>
/// <param name="DesignThemeId">外装デザイン分類（null 可）。</param>
public sealed record FengshuiTakujitsuPdfRequest(
    string CustomerName,
    DateOnly FromDate,
    int Days,
    FengshuiChart Chart,
    string OutputDirectory,
    FengshuiTakujitsuPurpose? Purpose = null,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null
);
