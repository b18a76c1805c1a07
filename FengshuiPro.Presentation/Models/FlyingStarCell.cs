namespace FengshuiPro.Presentation.Models;

/// <summary>
/// FlyingStarCell — 3×3 飛星圖 cell。
/// </summary>
/// <param name="GridRow">0(上)/1(中)/2(下)</param>
/// <param name="GridCol">0(左)/1(中)/2(右)</param>
/// <param name="Position">中宮/坎/艮/震/巽/離/坤/兌/乾</param>
/// <param name="BaseStar">運星（1-9）</param>
/// <param name="MountainStar">山星（1-9）</param>
/// <param name="FacingStar">向星（1-9）</param>
/// <param name="IsCenter">中宮=true</param>
public sealed record FlyingStarCell(
    int GridRow,
    int GridCol,
    string Position,
    int BaseStar,
    int MountainStar,
    int FacingStar,
    bool IsCenter);
