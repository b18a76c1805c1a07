using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>PDF一式の出力リクエスト。<paramref name="DraftBody"/> は AI清書済みの本文。</summary>
public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string DraftBody,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    /// <summary>お試し（無料提供）の鑑定なら <c>true</c>。既定は <c>false</c>。</summary>
    bool IsTrial = false,
    /// <summary>呼び出し側が解決したPDFのデザインテーマ。<c>null</c> のときは標準テーマ。</summary>
    string? DesignThemeId = null);
