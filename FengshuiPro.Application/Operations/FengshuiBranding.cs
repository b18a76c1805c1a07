using System.Text.Json;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>風水アプリの既定ブランディング値。</summary>
public static class FengshuiBranding
{
    /// <summary>初回起動時の既定プロフィール。</summary>
    public static PractitionerProfile DefaultProfile { get; } = new(
        "風水 鑑定", string.Empty, string.Empty, "#1F2A30", "風",
        "本書は風水（八宅・玄空飛星）に基づく傾向の整理であり、将来の結果を保証するものではありません。医療・法律・税務・投資など専門領域の判断は各分野の専門家へご相談ください。");
}
