/*
 * Three SNS card color themes; White is zero and therefore the default.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>SNS カードの配色。</summary>
public enum SnsCardColorThemeKind
{
    White = 0,
    Forest = 1,
    Kinari = 2,
}
