/*
 * Translates each domain enum into its Japanese label, reading, element, direction or fortune rank
 * through fixed switch tables. Trigrams and directions map to each other both ways. An eight-star
 * value runs through Rank before RankLabel turns it into text. Each switch ends with a fallback
 * that is only reached by an enum value cast from an out-of-range integer.
 */
namespace FengshuiPro.Core.Domain;

public static class FengshuiEnumExtensions
{
    public static string Kanji(this FiveElement e) => e switch
    {
        FiveElement.Wood => "木", FiveElement.Fire => "火", FiveElement.Earth => "土",
        FiveElement.Metal => "金", FiveElement.Water => "水", _ => "?"
    };

    public static string Label(this LifeGroup g) => g == LifeGroup.East ? "東四命" : "西四命";

    public static string Kanji(this Trigram t) => t switch
    {
        Trigram.Kan => "坎", Trigram.Kun => "坤", Trigram.Zhen => "震", Trigram.Xun => "巽",
        Trigram.Qian => "乾", Trigram.Dui => "兌", Trigram.Gen => "艮", Trigram.Li => "離", _ => "?"
    };

    public static string Reading(this Trigram t) => t switch
    {
        Trigram.Kan => "カン", Trigram.Kun => "コン", Trigram.Zhen => "シン", Trigram.Xun => "ソン",
        Trigram.Qian => "ケン", Trigram.Dui => "ダ", Trigram.Gen => "ゴン", Trigram.Li => "リ", _ => "?"
    };

    /// <summary>
    /// Returns the Kua number of the trigram. No trigram maps to 5, so the results skip from 4 to
    /// 6, and 0 is only reached by an undefined value.
    /// </summary>
    public static int KuaNumber(this Trigram t) => t switch
    {
        Trigram.Kan => 1, Trigram.Kun => 2, Trigram.Zhen => 3, Trigram.Xun => 4,
        Trigram.Qian => 6, Trigram.Dui => 7, Trigram.Gen => 8, Trigram.Li => 9, _ => 0
    };

    /// <summary>
    /// Two trigrams share each of Wood, Metal and Earth, so Element cannot be reversed to find a
    /// single trigram.
    /// </summary>
    public static FiveElement Element(this Trigram t) => t switch
    {
        Trigram.Kan => FiveElement.Water, Trigram.Kun => FiveElement.Earth,
        Trigram.Zhen => FiveElement.Wood, Trigram.Xun => FiveElement.Wood,
        Trigram.Qian => FiveElement.Metal, Trigram.Dui => FiveElement.Metal,
        Trigram.Gen => FiveElement.Earth, Trigram.Li => FiveElement.Fire, _ => FiveElement.Earth
    };

    /// <summary>
    /// Inverse of ToTrigram: for every defined trigram, t.HomeDirection().ToTrigram() returns t;
    /// for example, Gen maps to Northeast and Northeast maps back to Gen.
    /// </summary>
    public static Direction8 HomeDirection(this Trigram t) => t switch
    {
        Trigram.Kan => Direction8.North, Trigram.Kun => Direction8.Southwest,
        Trigram.Zhen => Direction8.East, Trigram.Xun => Direction8.Southeast,
        Trigram.Qian => Direction8.Northwest, Trigram.Dui => Direction8.West,
        Trigram.Gen => Direction8.Northeast, Trigram.Li => Direction8.South,
        _ => Direction8.North
    };

    /// <summary>
    /// Kan, Zhen, Xun and Li form the East group; Kun, Qian, Dui, Gen and any undefined value fall
    /// to West.
    /// </summary>
    public static LifeGroup Group(this Trigram t) =>
        t is Trigram.Kan or Trigram.Zhen or Trigram.Xun or Trigram.Li ? LifeGroup.East : LifeGroup.West;

    public static string Kanji(this Direction8 d) => d switch
    {
        Direction8.North => "北", Direction8.Northeast => "東北", Direction8.East => "東",
        Direction8.Southeast => "東南", Direction8.South => "南", Direction8.Southwest => "西南",
        Direction8.West => "西", Direction8.Northwest => "西北", _ => "?"
    };

    /// <summary>
    /// Degrees run clockwise from North in 45-degree steps, so each value equals the ordinal times
    /// 45; Southwest, ordinal 5, is 5 × 45 = 225.
    /// </summary>
    public static int CenterDegrees(this Direction8 d) => d switch
    {
        Direction8.North => 0, Direction8.Northeast => 45, Direction8.East => 90,
        Direction8.Southeast => 135, Direction8.South => 180, Direction8.Southwest => 225,
        Direction8.West => 270, Direction8.Northwest => 315, _ => 0
    };

    public static Trigram ToTrigram(this Direction8 d) => d switch
    {
        Direction8.North => Trigram.Kan, Direction8.Northeast => Trigram.Gen, Direction8.East => Trigram.Zhen,
        Direction8.Southeast => Trigram.Xun, Direction8.South => Trigram.Li, Direction8.Southwest => Trigram.Kun,
        Direction8.West => Trigram.Dui, Direction8.Northwest => Trigram.Qian, _ => Trigram.Kan
    };

    public static string Kanji(this EightStar s) => s switch
    {
        EightStar.ShengQi => "生気", EightStar.TianYi => "天医", EightStar.YanNian => "延年",
        EightStar.FuWei => "伏位", EightStar.HuoHai => "禍害", EightStar.LiuSha => "六殺",
        EightStar.WuGui => "五鬼", EightStar.JueMing => "絶命", _ => "?"
    };

    public static string StarName(this EightStar s) => s switch
    {
        EightStar.ShengQi => "貪狼", EightStar.TianYi => "巨門", EightStar.YanNian => "武曲",
        EightStar.FuWei => "輔弼", EightStar.HuoHai => "禄存", EightStar.LiuSha => "文曲",
        EightStar.WuGui => "廉貞", EightStar.JueMing => "破軍", _ => "?"
    };

    public static FiveElement Element(this EightStar s) => s switch
    {
        EightStar.ShengQi => FiveElement.Wood, EightStar.TianYi => FiveElement.Earth,
        EightStar.YanNian => FiveElement.Metal, EightStar.FuWei => FiveElement.Wood,
        EightStar.HuoHai => FiveElement.Earth, EightStar.LiuSha => FiveElement.Water,
        EightStar.WuGui => FiveElement.Fire, EightStar.JueMing => FiveElement.Metal,
        _ => FiveElement.Earth
    };

    /// <summary>
    /// Relies on EightStar declaration order: ShengQi, TianYi, YanNian and FuWei have ordinals 0 to
    /// 3, so JueMing (7) is not auspicious. Reordering the enum changes the result. The rule agrees
    /// with Rank, where the first four stars carry the luck ranks.
    /// </summary>
    public static bool IsAuspicious(this EightStar s) => s <= EightStar.FuWei;

    /// <summary>
    /// Maps the stars one-to-one, in declaration order, onto FortuneRank from best to worst, so
    /// both enums share ordinals. Undefined stars fall back to SmallLuck.
    /// </summary>
    public static FortuneRank Rank(this EightStar s) => s switch
    {
        EightStar.ShengQi => FortuneRank.GreatestLuck,
        EightStar.TianYi => FortuneRank.GreatLuck,
        EightStar.YanNian => FortuneRank.MiddleLuck,
        EightStar.FuWei => FortuneRank.SmallLuck,
        EightStar.HuoHai => FortuneRank.SmallMisfortune,
        EightStar.LiuSha => FortuneRank.MiddleMisfortune,
        EightStar.WuGui => FortuneRank.GreatMisfortune,
        EightStar.JueMing => FortuneRank.GreatestMisfortune,
        _ => FortuneRank.SmallLuck
    };

    /// <summary>
    /// Goes through Rank, so a change to Rank also changes the label; for example, WuGui maps to
    /// GreatMisfortune, which gives 大凶.
    /// </summary>
    public static string RankLabel(this EightStar s) => s.Rank() switch
    {
        FortuneRank.GreatestLuck => "最大吉",
        FortuneRank.GreatLuck => "大吉",
        FortuneRank.MiddleLuck => "中吉",
        FortuneRank.SmallLuck => "小吉",
        FortuneRank.SmallMisfortune => "小凶",
        FortuneRank.MiddleMisfortune => "中凶",
        FortuneRank.GreatMisfortune => "大凶",
        FortuneRank.GreatestMisfortune => "最大凶",
        _ => ""
    };

    /// <summary>
    /// Returns the life areas a star governs as one string joined by ・.
    /// </summary>
    public static string DomainText(this EightStar s) => s switch
    {
        EightStar.ShengQi => "発展・活力・財運・事業",
        EightStar.TianYi => "健康・無病・学業・財産",
        EightStar.YanNian => "人間関係・恋愛・結婚・和合",
        EightStar.FuWei => "安定・平穏・順調・無難",
        EightStar.HuoHai => "虚弱・自信喪失・散財・不安",
        EightStar.LiuSha => "口舌・賭博・負債・色情",
        EightStar.WuGui => "火災・事故・盗難・争い",
        EightStar.JueMing => "厄災・破財・健康悪化",
        _ => ""
    };
}
