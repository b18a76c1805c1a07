/*
 * Computes the fixed tables behind the eight-house and flying-star charts. BaZhaiDirections steps
 * a life trigram's three-bit code through a fixed flip order to give each of the eight directions
 * a star. Fly lays stars 1–9 along a fixed path from a centre star. MountainAt matches a facing
 * angle to one of 24 fifteen-degree spans, and SittingOf reuses it for the opposite side. The year
 * helpers derive a centre star and a branch index by arithmetic on the year, and all members are
 * static, sharing only read-only tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FengshuiPro.Core.Domain;
namespace FengshuiPro.Core.Services;

/// <summary>八宅・玄空で使う決定論的な表。</summary>
internal static class FengshuiStarTables
{
    // 三爻ビット（乾7 兌6 離5 震4 巽3 坎2 艮1 坤0）と、反転する爻の並び。
    // 伏位から7回の爻反転で残り七方位の星を決める。
    private static readonly int[] FlipSequence = { 0, 1, 2, 1, 0, 1, 2 };

    /// <summary>
    /// Unlisted values map to 2, the same code as Kan.
    /// </summary>
    private static int Bits(Trigram t) => t switch
    {
        Trigram.Qian => 7, Trigram.Dui => 6, Trigram.Li => 5, Trigram.Zhen => 4,
        Trigram.Xun => 3, Trigram.Kan => 2, Trigram.Gen => 1, Trigram.Kun => 0, _ => 2,
    };

    /// <summary>
    /// Values outside 0–7 fall back to Kan; XOR of three-bit codes stays in 0–7, so
    /// BaZhaiDirections never reaches the fallback.
    /// </summary>
    private static Trigram FromBits(int bits) => bits switch
    {
        7 => Trigram.Qian, 6 => Trigram.Dui, 5 => Trigram.Li, 4 => Trigram.Zhen,
        3 => Trigram.Xun, 2 => Trigram.Kan, 1 => Trigram.Gen, 0 => Trigram.Kun, _ => Trigram.Kan,
    };

    /// <summary>
    /// Indexed in step with FlipSequence: the direction reached by the i-th flip gets
    /// StarSequence[i].
    /// </summary>
    private static readonly EightStar[] StarSequence =
    {
        EightStar.ShengQi, EightStar.WuGui, EightStar.YanNian, EightStar.LiuSha,
        EightStar.HuoHai, EightStar.TianYi, EightStar.JueMing,
    };

    /// <summary>本命卦から八方位の吉凶星を求める。本命卦の方位が伏位。</summary>
    public static IReadOnlyList<DirectionReading> BaZhaiDirections(Trigram lifeGua)
    {
        var map = new Dictionary<Direction8, EightStar>();
        int bits = Bits(lifeGua);
        // The life trigram's own direction gets FuWei before any flip.
        map[FromBits(bits).HomeDirection()] = EightStar.FuWei;
        // Whatever the start, the seven flips visit the seven other codes once each; from Kan (2):
        // 3 Xun ShengQi, 1 Gen WuGui, 5 Li YanNian, 7 Qian LiuSha, 6 Dui HuoHai, 4 Zhen TianYi, 0
        // Kun JueMing.
        for (int i = 0; i < FlipSequence.Length; i++)
        {
            // Each flip acts on the previous step's code, not on the life trigram, so the order of
            // FlipSequence decides which direction gets which star.
            bits ^= 1 << FlipSequence[i];
            map[FromBits(bits).HomeDirection()] = StarSequence[i];
        }
        // The lookup needs a key for every Direction8, so it relies on the eight trigrams having
        // distinct home directions; readings come out in enum order.
        return Enum.GetValues<Direction8>().Select(d => new DirectionReading(d, map[d])).ToList();
    }

    /// <summary>飛星の順路（中宮→乾→兌→艮→離→坎→坤→震→巽）。</summary>
    private static readonly Direction8[] FlyPathDirs =
    { Direction8.Northwest, Direction8.West, Direction8.Northeast, Direction8.South,
      Direction8.North, Direction8.Southwest, Direction8.East, Direction8.Southeast };

    public sealed record FlyResult(int Center, IReadOnlyDictionary<Direction8, int> Cells)
    {
        /// <summary>
        /// A null direction reads the centre star.
        /// </summary>
        public int this[Direction8? d] => d is { } dir ? Cells[dir] : Center;
    }

    /// <summary>
    /// Maps any integer, negatives included, onto 1–9: 10 gives 1, 0 gives 9, -1 gives 8.
    /// </summary>
    private static int Wrap9(int n) => ((n - 1) % 9 + 9) % 9 + 1;

    /// <summary>中宮の星から順飛（forward）または逆飛で八方に星を配る。</summary>
    public static FlyResult Fly(int center, bool forward)
    {
        var map = new Dictionary<Direction8, int>();
        // Step s of the path gets center + s or center − s; centre 5 forward gives NW 6, W 7, NE
        // 8, S 9, N 1, SW 2, E 3, SE 4, and backward gives NW 4, W 3, NE 2, S 1, N 9, SW 8, E 7,
        // SE 6.
        for (int s = 1; s < 9; s++)
            map[FlyPathDirs[s - 1]] = Wrap9(forward ? center + s : center - s);
        // The centre is wrapped too, so a centre outside 1–9 is stored as its 1–9 equivalent.
        return new FlyResult(Wrap9(center), map);
    }

    // ───────── 二十四山（中心角度 ±7.5°、元、陰陽） ─────────
    private static readonly (string Name, Direction8 Sector, double Center, int Yuan, bool Yang)[] Mountains24 =
    {
        ("子", Direction8.North, 0,    1, false), ("癸", Direction8.North, 15, 2, false), ("丑", Direction8.Northeast, 30, 0, false),
        ("艮", Direction8.Northeast, 45, 1, true), ("寅", Direction8.Northeast, 60, 2, true), ("甲", Direction8.East, 75, 0, true),
        ("卯", Direction8.East, 90, 1, false), ("乙", Direction8.East, 105, 2, false), ("辰", Direction8.Southeast, 120, 0, false),
        ("巽", Direction8.Southeast, 135, 1, true), ("巳", Direction8.Southeast, 150, 2, true), ("丙", Direction8.South, 165, 0, true),
        ("午", Direction8.South, 180, 1, false), ("丁", Direction8.South, 195, 2, false), ("未", Direction8.Southwest, 210, 0, false),
        ("坤", Direction8.Southwest, 225, 1, true), ("申", Direction8.Southwest, 240, 2, true), ("庚", Direction8.West, 255, 0, true),
        ("酉", Direction8.West, 270, 1, false), ("辛", Direction8.West, 285, 2, false), ("戌", Direction8.Northwest, 300, 0, false),
        ("乾", Direction8.Northwest, 315, 1, true), ("亥", Direction8.Northwest, 330, 2, true), ("壬", Direction8.North, 345, 0, true),
    };

    public static Mountain24 MountainAt(double degrees)
    {
        // Normalises the angle to [0, 360), so -90 reads as 270.
        double d = ((degrees % 360) + 360) % 360;
        for (int i = 0; i < Mountains24.Length; i++)
        {
            var m = Mountains24[i];
            // Each mountain covers the half-open span [centre − 7.5, centre + 7.5); for 子 at 0, lo
            // is 352.5 and hi is 7.5, so the wrap-around branch accepts angles of 352.5 and up or
            // below 7.5.
            double lo = ((m.Center - 7.5) % 360 + 360) % 360;
            double hi = (m.Center + 7.5) % 360;
            bool inside = lo < hi ? (d >= lo && d < hi) : (d >= lo || d < hi);
            if (inside) return new Mountain24(i, m.Name, m.Sector, m.Center, m.Yuan, m.Yang);
        }
        // Reached only when no span matches, as for a NaN angle, whose comparisons are all false.
        var f = Mountains24[0];
        return new Mountain24(0, f.Name, f.Sector, f.Center, f.Yuan, f.Yang);
    }

    /// <summary>向の反対（向＋180°）にある座山。</summary>
    public static Mountain24 SittingOf(Mountain24 facing) => MountainAt((facing.CenterDegrees + 180) % 360);

    /// <summary>方位と元に当たる山の陰陽。該当がなければその方位の最初の山、それもなければ陽。</summary>
    public static bool MountainYangForDirectionYuan(Direction8 sector, int yuan)
    {
        // Every sector has exactly one mountain of each yuan 0, 1 and 2, so this first loop
        // matches whenever yuan is in that range.
        foreach (var m in Mountains24) if (m.Sector == sector && m.Yuan == yuan) return m.Yang;
        foreach (var m in Mountains24) if (m.Sector == sector) return m.Yang;
        return true;
    }

    // ───────── 年盤中宮星 ─────────
    /// <summary>2024年＝三碧を起点に年盤の中宮星を返す。</summary>
    public static int AnnualCenterStar(int year) => Wrap9(3 - (year - 2024));

    /// <summary>年の地支（1984年＝子）。</summary>
    public static EarthBranch YearBranch(int year) => FengshuiCodes.BranchAt((year - 4) % 12);

    /// <summary>地支が属する八方位。</summary>
    public static Direction8 BranchDirection(EarthBranch b) => b switch
    {
        EarthBranch.子 => Direction8.North,
        EarthBranch.丑 => Direction8.Northeast, EarthBranch.寅 => Direction8.Northeast,
        EarthBranch.卯 => Direction8.East,
        EarthBranch.辰 => Direction8.Southeast, EarthBranch.巳 => Direction8.Southeast,
        EarthBranch.午 => Direction8.South,
        EarthBranch.未 => Direction8.Southwest, EarthBranch.申 => Direction8.Southwest,
        EarthBranch.酉 => Direction8.West,
        EarthBranch.戌 => Direction8.Northwest, EarthBranch.亥 => Direction8.Northwest, _ => Direction8.North,
    };

    /// <summary>
    /// Values outside the eight named directions fall back to South.
    /// </summary>
    public static Direction8 Opposite(Direction8 d) => d switch
    {
        Direction8.North => Direction8.South, Direction8.Northeast => Direction8.Southwest,
        Direction8.East => Direction8.West, Direction8.Southeast => Direction8.Northwest,
        Direction8.South => Direction8.North, Direction8.Southwest => Direction8.Northeast,
        Direction8.West => Direction8.East, Direction8.Northwest => Direction8.Southeast, _ => Direction8.South,
    };
}
