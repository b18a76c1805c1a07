/*
 * Maps trigram, life group, eight-star and nine-star values to fixed Japanese reading phrases for
 * the report generator. Each method is a pure switch with a generic fallback. Most phrases omit
 * final punctuation because the generator appends it.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Text;

/// <summary>星・卦・方位のテンプレ（8星／8卦の読み物）。</summary>
public static class ReadingMaster
{
    /// <summary>
    /// Unknown enum values get a generic label instead of throwing.
    /// </summary>
    public static string TrigramPersonality(Trigram t) => t switch
    {
        Trigram.Kan => "坎（水）の人。思慮深く柔軟で、困難を流れで乗り越える知性と粘りを持ちます。内に情熱を秘めるタイプ",
        Trigram.Kun => "坤（土）の人。包容力と堅実さがあり、人を支え育てる母なる安定感を備えます。地道な積み重ねが力",
        Trigram.Zhen => "震（木）の人。行動力と決断が早く、新しい流れを起こす先駆者の気質。発展と挑戦に縁があります",
        Trigram.Xun => "巽（木）の人。柔軟で社交的、風のように人と縁をつなぐ調整役。信用と評判を積み上げて伸びます",
        Trigram.Qian => "乾（金）の人。統率力とプライドを持つリーダー気質。大きな目標と責任を担うほど輝きます",
        Trigram.Dui => "兌（金）の人。明るく弁が立ち、人を楽しませる社交性と金運の縁。喜びと交流から運が開けます",
        Trigram.Gen => "艮（土）の人。慎重で意志が固く、立ち止まって蓄える堅実派。不動産・継承・貯蓄に縁があります",
        Trigram.Li => "離（火）の人。情熱的で華があり、表現力と知性で人目を集める発信者。名誉・美・知に縁があります",
        _ => "本命卦の人物像"
    };

    /// <summary>
    /// Any group other than East receives the West text.
    /// </summary>
    public static string GroupMeaning(LifeGroup g) => g == LifeGroup.East
        ? "東四命は、北・東・東南・南を吉方位の中心とします。坎・震・巽・離の気と相性がよく、これらの方位に玄関・寝室・仕事机を置くと運気が巡りやすくなります"
        : "西四命は、西・西北・東北・西南を吉方位の中心とします。乾・兌・艮・坤の気と相性がよく、これらの方位に玄関・寝室・仕事机を置くと安定と実りが得られやすくなります";

    public static string AuspiciousUse(EightStar s) => s switch
    {
        EightStar.ShengQi => "最良の方位。玄関・リビング・仕事机・ベッドの枕の向きをこの方位へ。活力・出世・財運を強く後押しします",
        EightStar.TianYi => "健康と回復の方位。寝室・休む場所に最適。体調が気になる時はこの方位で眠ると養生になります。学業・仕事の集中にも",
        EightStar.YanNian => "人間関係と縁の方位。寝室やダイニングをここに。恋愛・結婚・和合を望むなら、この方位を整えると縁が深まります",
        EightStar.FuWei => "安定の方位。書斎・勉強部屋・落ち着きたい場所に。心を鎮め、現状を守り蓄える働きがあります",
        _ => "吉方位",
    };

    public static string InauspiciousCaution(EightStar s) => s switch
    {
        EightStar.JueMing => "最も注意したい方位。寝室・玄関・長くいる場所は避けたいところ。トイレ・浴室・収納など『汚れを流す場所』に充てると凶意を抑えられます",
        EightStar.HuoHai => "争い・事故・盗難に注意の方位。火気（コンロ・暖房）の扱いに気をつけ、長居する部屋は避けると無難。水で鎮めるのも一法",
        EightStar.WuGui => "浪費・もめ事・色情のトラブルに注意。寝室や金庫をここに置くのは避け、整理整頓を保つと影響が和らぎます",
        EightStar.LiuSha => "小さな不調・自信喪失・散財が出やすい方位。気を消耗しやすいので、長時間過ごす場所は控えめに",
        _ => "凶方位",
    };

    /// <summary>
    /// Arms are tried in order, so a theme mentioning both marriage and health maps to Yannian.
    /// Matching is by substring, and unmatched themes fall through to Shengqi, the same as money or
    /// work. A null argument would throw on Contains.
    /// </summary>
    public static EightStar ThemeStar(string theme) => theme switch
    {
        var t when t.Contains("恋愛") || t.Contains("結婚") => EightStar.YanNian,
        var t when t.Contains("健康") => EightStar.TianYi,
        var t when t.Contains("金") || t.Contains("仕事") || t.Contains("転職") || t.Contains("事業") => EightStar.ShengQi,
        _ => EightStar.ShengQi,
    };

    /// <summary>
    /// Values outside 1 to 9 come back as their digits; for example, 10 gives "10".
    /// </summary>
    public static string NineStarName(int n) => n switch
    {
        1 => "一白水星", 2 => "二黒土星", 3 => "三碧木星", 4 => "四緑木星", 5 => "五黄土星",
        6 => "六白金星", 7 => "七赤金星", 8 => "八白土星", 9 => "九紫火星", _ => n.ToString(),
    };

    /// <summary>
    /// Joins kua number, trigram, reading, element, home direction and group into one sentence
    /// without final punctuation.
    /// </summary>
    public static string GuaSummary(BenmingGua g) =>
        $"本命卦は{g.KuaNumber}・{g.Trigram.Kanji()}（{g.Trigram.Reading()}／{g.Element.Kanji()}）。" +
        $"定位は{g.HomeDirection.Kanji()}、{g.Group.Label()}に属します";
}
