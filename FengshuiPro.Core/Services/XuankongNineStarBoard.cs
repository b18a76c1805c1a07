/*
 * Wraps the forward nine-star flight in a board record that answers by direction, treating null as
 * the centre, and finds where star five sits; helpers give a star's short name and its trigram.
 */
using System.Collections.Generic;
using System.Linq;
using FengshuiPro.Core.Domain;
namespace FengshuiPro.Core.Services;

/// <summary>入力。向の角度（度）と、任意の入居年。</summary>
public sealed record XuankongInput(double FacingDegrees, int? OccupancyYear = null);

/// <summary>盤面（各方位に星・中宮は星のみ）。</summary>
public sealed record NineStarBoard(int CenterStar, IReadOnlyDictionary<Direction8, int> Cells)
{
    /// <summary>
    /// Null reads the centre star.
    /// </summary>
    public int At(Direction8? direction) => direction is { } d ? Cells[d] : CenterStar;
    /// <summary>五黄の所在（中宮なら null）。</summary>
    public Direction8? FiveYellowDirection => CenterStar == 5 ? null : Cells.First(kv => kv.Value == 5).Key;
    /// <summary>五黄の所在の表示名（中宮なら「中宮」）。</summary>
    public string FiveYellowLabel => FiveYellowDirection is { } d ? d.Kanji() : "中宮";
}

public static class NineStarBoards
{
    /// <summary>中宮星から順飛で九星盤面を作る。</summary>
    public static NineStarBoard For(int centerStar)
    {
        // Always flies forward, and Fly wraps a centreStar outside 1–9 into range; each cell then
        // holds a distinct star, so FiveYellowDirection finds exactly one five when the centre
        // isn't five.
        var r = FengshuiStarTables.Fly(centerStar, forward: true);
        return new NineStarBoard(r.Center, r.Cells);
    }

    /// <summary>
    /// Values outside 1–9 fall back to their plain digits.
    /// </summary>
    public static string ShortName(int star) => star switch
    {
        1 => "一白", 2 => "二黒", 3 => "三碧", 4 => "四緑", 5 => "五黄",
        6 => "六白", 7 => "七赤", 8 => "八白", 9 => "九紫", _ => star.ToString(),
    };

    /// <summary>その星の本命卦（五黄＝null）。</summary>
    public static Trigram? TrigramOfStar(int star) => star switch
    {
        1 => Trigram.Kan, 2 => Trigram.Kun, 3 => Trigram.Zhen, 4 => Trigram.Xun,
        6 => Trigram.Qian, 7 => Trigram.Dui, 8 => Trigram.Gen, 9 => Trigram.Li, _ => null,
    };
}
