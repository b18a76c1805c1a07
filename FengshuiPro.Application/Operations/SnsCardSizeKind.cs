/*
 * Two SNS card sizes; Square is zero and therefore the default.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>SNS カードの大きさ。</summary>
public enum SnsCardSizeKind
{
    Square = 0,
    Portrait = 1,
}
