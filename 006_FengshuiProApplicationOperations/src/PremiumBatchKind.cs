/*
 * Three premium batch export kinds with explicit values from zero.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>プレミアム一括出力の種類。</summary>
public enum PremiumBatchKind
{
    Techo = 0,
    Diff = 1,
    Monthly = 2,
}
