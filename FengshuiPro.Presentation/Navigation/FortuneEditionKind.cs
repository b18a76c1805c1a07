/*
 * Names the product editions, with Pro as the zero default.
 */
namespace FengshuiPro.Presentation.Navigation;

/// <summary>
/// 派生アプリの区分。
/// </summary>
public enum FortuneEditionKind
{
    Pro,

    Standard,

    Learning,

    Trial,

    Premium,
}
