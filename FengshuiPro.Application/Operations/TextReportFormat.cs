/*
 * Two text report formats; Txt is zero and therefore the default.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>文章レポートの出力形式。</summary>
public enum TextReportFormat
{
    Txt = 0,
    Rtf = 1,
}
