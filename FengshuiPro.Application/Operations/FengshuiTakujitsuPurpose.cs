/*
 * Three comparison purposes; Move is zero and therefore the default.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>候補日比較の目的。</summary>
public enum FengshuiTakujitsuPurpose
{
    /// <summary>
    /// PreferredStars matches this member and Rearrange by name; every other value goes to its
    /// discard arm.
    /// </summary>
    Move = 0,
    /// <summary>
    /// Rearrange's star list is Move's list without ShengQi.
    /// </summary>
    Rearrange = 1,
    /// <summary>
    /// ShopOpen has no arm of its own in PreferredStars, so it falls into the discard arm, as does
    /// any out-of-range integer cast to this enum, and both get ShengQi and YanNian.
    /// </summary>
    ShopOpen = 2,
}

public static partial class FengshuiTakujitsuPurposes
{
    /// <summary>目的ごとに重視する八宅の游星（転居＝四吉方、模様替え＝天医・延年・伏位、開店＝生気・延年）。</summary>
    public static IReadOnlyList<EightStar> PreferredStars(FengshuiTakujitsuPurpose p) => p switch
    {
        FengshuiTakujitsuPurpose.Move => [EightStar.ShengQi, EightStar.TianYi, EightStar.YanNian, EightStar.FuWei],
        FengshuiTakujitsuPurpose.Rearrange => [EightStar.TianYi, EightStar.YanNian, EightStar.FuWei],
        _ => [EightStar.ShengQi, EightStar.YanNian]
    };
}
