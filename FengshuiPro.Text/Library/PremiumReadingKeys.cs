/*
 * Translates the core trigram, direction and star enums into the lowercase keys the text library
 * looks up, and turns domain and room keys into Japanese labels. It also maps a theme's wording to
 * a domain and a domain to two rooms. Every switch except DomainForTheme throws
 * ArgumentOutOfRangeException for a value it does not list. Callers should therefore pass only
 * enum members, or strings from DomainKeys and RoomKeys, which hold exactly the keys that
 * DomainLabel, RoomsForDomain and RoomLabel accept.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Text.Library;

/// <summary>
/// 本命卦・游星・方位をライブラリキー（文字列）へ対応づける共通器。
/// 分野キー・部屋キーの日本語表示名と、テーマ名から分野キーへの対応もここに集約する。
/// </summary>
public static class PremiumReadingKeys
{
    /// <summary>本命卦をキーへ。</summary>
    public static string Gua(Trigram t) => t switch
    {
        Trigram.Kan => "kan",   // 坎
        Trigram.Kun => "kun",   // 坤
        Trigram.Zhen => "zhen",  // 震
        Trigram.Xun => "xun",   // 巽
        Trigram.Qian => "qian",  // 乾
        Trigram.Dui => "dui",   // 兌
        Trigram.Gen => "gen",   // 艮
        Trigram.Li => "li",    // 離
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, "未対応の本命卦です。"),
    };

    /// <summary>方位（Direction8）をキーへ。</summary>
    public static string Direction(Direction8 d) => d switch
    {
        Direction8.North => "north",
        Direction8.Northeast => "northeast",
        Direction8.East => "east",
        Direction8.Southeast => "southeast",
        Direction8.South => "south",
        Direction8.Southwest => "southwest",
        Direction8.West => "west",
        Direction8.Northwest => "northwest",
        _ => throw new ArgumentOutOfRangeException(nameof(d), d, "未対応の方位です。"),
    };

    /// <summary>游星をキーへ。八宅の8性質は1:1でライブラリに対応する。</summary>
    public static string Star(EightStar s) => s switch
    {
        EightStar.ShengQi => "shengqi",
        EightStar.TianYi => "tianyi",
        EightStar.YanNian => "yannian",
        EightStar.FuWei => "fuwei",
        EightStar.HuoHai => "huohai",
        EightStar.LiuSha => "liusha",
        EightStar.WuGui => "wugui",
        EightStar.JueMing => "jueming",
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "未対応の游星です。"),
    };

    /// <summary>分野キーを日本語の表示名へ。</summary>
    public static string DomainLabel(string domainKey) => domainKey switch
    {
        "overall" => "総合",
        "love" => "恋愛・結婚",
        "work" => "仕事",
        "money" => "金運",
        "health" => "健康",
        "social" => "対人",
        "home" => "住まい",
        _ => throw new ArgumentOutOfRangeException(nameof(domainKey), domainKey, "未対応の分野キーです。"),
    };

    /// <summary>部屋キーを日本語の表示名へ。</summary>
    public static string RoomLabel(string roomKey) => roomKey switch
    {
        "entrance" => "玄関",
        "bedroom" => "寝室",
        "kitchen" => "台所",
        "study" => "書斎",
        "living" => "居間",
        "bath" => "浴室",
        "kids" => "子供部屋",
        "workplace" => "仕事場",
        _ => throw new ArgumentOutOfRangeException(nameof(roomKey), roomKey, "未対応の部屋キーです。"),
    };

    /// <summary>
    /// テーマ名に含まれる語から分野キーを選ぶ。
    /// 空白・未知の値は overall へ落とす。
    /// </summary>
    public static string DomainForTheme(string? theme)
    {
        // A null theme is treated as empty, and an empty string contains none of the words below,
        // so both end at overall.
        var t = theme ?? "";
        // The checks run in this order and the first hit wins: "仕事と恋愛" returns love, and "仕事運と金運"
        // returns work, never money.
        if (t.Contains("恋愛") || t.Contains("結婚")) return "love";
        if (t.Contains("仕事") || t.Contains("転職") || t.Contains("事業")) return "work";
        // The single character 金 matches any theme that contains it anywhere, such as 金運 or 年金.
        if (t.Contains("金")) return "money";
        if (t.Contains("健康")) return "health";
        if (t.Contains("対人") || t.Contains("人間関係")) return "social";
        // Both spellings of moving house, 引越 and 引っ越, are caught.
        if (t.Contains("家庭") || t.Contains("住まい") || t.Contains("引越") || t.Contains("引っ越")) return "home";
        // Every return value is one of DomainKeys, so the result can go straight to DomainLabel or
        // RoomsForDomain without throwing. HomeCareThemeLibrary.ForDomain has no overall arm, so
        // overall gets that method's default pair.
        return "overall";
    }

    /// <summary>
    /// 分野キーに応じて整える部屋キーを2つ選ぶ。
    /// </summary>
    public static IReadOnlyList<string> RoomsForDomain(string domainKey) => domainKey switch
    {
        "love" => ["bedroom", "living"],
        "work" => ["workplace", "study"],
        "money" => ["entrance", "kitchen"],
        "health" => ["bedroom", "bath"],
        "social" => ["living", "entrance"],
        "home" => ["living", "kids"],
        "overall" => ["entrance", "bedroom"],
        _ => throw new ArgumentOutOfRangeException(nameof(domainKey), domainKey, "未対応の分野キーです。"),
    };

    /// <summary>分野キー7種。</summary>
    public static readonly IReadOnlyList<string> DomainKeys =
        ["overall", "love", "work", "money", "health", "social", "home"];

    /// <summary>部屋キー8種。</summary>
    public static readonly IReadOnlyList<string> RoomKeys =
        ["entrance", "bedroom", "kitchen", "study", "living", "bath", "kids", "workplace"];
}
