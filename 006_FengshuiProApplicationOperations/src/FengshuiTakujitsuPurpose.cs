/*
 * Three comparison purposes; Move is zero and therefore the default.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>候補日比較の目的。</summary>
public enum FengshuiTakujitsuPurpose
{
    Move = 0,
    Rearrange = 1,
    ShopOpen = 2,
}
