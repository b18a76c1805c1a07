/*
 * Records describing a flying-star chart and its yearly and monthly star tables. A chart carries
 * its period, its facing and sitting mountains and a flat list of palaces. Each palace holds three
 * stars, and a null direction marks the center. Lookups scan that list with LINQ rather than an
 * index.
 */
using System.Collections.Generic;
using System.Linq;

namespace FengshuiPro.Core.Domain;

/// <summary>二十四山の一山。中心 0° 始まり（玄空は子・卯・午・酉を軸とする360°系）。</summary>
public sealed record Mountain24(
    int Index,
    string Name,
    Direction8 Sector,
    double CenterDegrees,
    int Yuan,
    bool IsYang);

/// <summary>九宮の1マス（盤上のどこかの方位、中宮なら null）。</summary>
public sealed record FlyingStarPalace(
    Direction8? Direction,
    int BaseStar,
    int MountainStar,
    int FacingStar)
{
    /// <summary>
    /// The center is identified only by its missing direction, and nothing here checks that exactly
    /// one palace has one.
    /// </summary>
    public bool IsCenter => Direction is null;
    public string PositionLabel => Direction?.Kanji() ?? "中";
}

/// <summary>飛星九宮盤。運（1-9）＋向＋座＋中宮の元運＋各宮の三星を持つ。</summary>
public sealed record XuankongChart(
    int Period,
    Mountain24 FacingMountain,
    Mountain24 SittingMountain,
    int CenterBaseStar,
    IReadOnlyList<FlyingStarPalace> Palaces,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// First throws InvalidOperationException when no palace is the center. When several palaces
    /// are, it returns the earliest in list order.
    /// </summary>
    public FlyingStarPalace Center => Palaces.First(p => p.IsCenter);
    /// <summary>
    /// This is a linear scan that throws if the chart has no palace for d, so callers must build
    /// charts covering every direction they query.
    /// </summary>
    public FlyingStarPalace At(Direction8 d) => Palaces.First(p => p.Direction == d);
    /// <summary>
    /// The facing mountain's sector appears in brackets, but the sitting mountain's sector is not
    /// shown.
    /// </summary>
    public string FacingLabel => $"{Period}運・{FacingMountain.Name}向（{FacingMountain.Sector.Kanji()}）／{SittingMountain.Name}座";
}

/// <summary>年飛星1行。その年の中宮星・太歳・太陰年破・注目宮を持つ。</summary>
public sealed record AnnualRow(
    int Year,
    int CenterStar,
    Direction8 GrandDukeDirection,
    Direction8 YearBreakerDirection,
    Direction8 HighlightDirection,
    EightStar HighlightStar,
    string Note);

/// <summary>月飛星1行。</summary>
public sealed record MonthlyRow(
    int Year,
    int Month,
    int CenterStar,
    Direction8 CautionDirection,
    string Note);
