/*
 * Defines the fixed chapter lists for the standard and lifetime reports and builds the default
 * layout settings from them. Each entry pairs a stable key with a display name and a description.
 * Keys, not display names, are what the stored ReportChapterSetting entries carry, so the catalog
 * and saved settings meet only through these strings.
 */
namespace FengshuiPro.Application.Operations;

public sealed record ReportChapterInfo(string Key, string DisplayName, string Description);

public static class ReportLayoutCatalog
{
    /// <summary>
    /// Several keys, such as basic-info, chart and narrative, also appear in LifetimeChapters. The
    /// two lists are saved separately, so a key is switched on or off for each report type on its
    /// own.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> StandardChapters { get; } =
    [
        new("basic-info", "基本情報と計算条件", "鑑定に使用した情報と、計算の前提"),
        new("gua", "本命卦", "Kua数・卦・東西四命と五行"),
        new("bazhai", "八宅の方位（八游星）", "各方位の游星と吉凶ランク"),
        new("chart", "八宅方位盤", "中央＝本命卦、周囲八マス＝各方位の游星と吉凶（玄空九宮・年運の吉方を含む）"),
        new("xuankong", "玄空飛星（看板）", "運・山・向の九宮配置"),
        new("narrative", "鑑定本文", "本命卦と八宅方位が物語る、暮らしと運気のすべて"),
        new("fortune-curve", "一生運気カーブ", "0〜100歳の流年九星×本命卦の吉凶方位一致度を独自5段階で描く折れ線（プロプレミアム）"),
        new("complete-guide", "完全ガイド（八游星・玄空 山星×向星）", "八游星8種の完全ガイドと、登録した玄空盤の各宮の山星×向星の組合せ（プロプレミアム）"),
        new("domain-reading", "領域リーディング", "八方位×人生領域を、本命卦の游星の配当で読む（プロプレミアム）"),
        new("annual", "年運（流年）", "年ごとの吉方・太歳・歳破の流れ"),
        new("day-calendar", "日運カレンダー", "各日の吉方・吉凶の目安"),
    ];

    /// <summary>
    /// Lifetime report chapters in listing order. deep-reading, lifetime-axis and age-periods exist
    /// only in this list.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> LifetimeChapters { get; } =
    [
        new("basic-info", "基本情報と計算条件", "鑑定に使用した情報と、計算の前提"),
        new("lifetime-axis", "本命卦の生涯軸", "本命卦・東西四命・五行と、生涯を通じて変わらない持ち味"),
        new("direction-life", "八方位と人生領域", "四吉方・四凶方が受け持つ暮らしの領域と、活かし方・備え"),
        new("chart", "八宅方位盤", "中央＝本命卦、周囲八マス＝各方位の游星と吉凶"),
        new("narrative", "鑑定本文", "本命卦と八宅方位が物語る、暮らしと運気のすべて"),
        new("deep-reading", "解説文庫の深読み", "本命卦×分野・本命卦×八方位・生気／絶命の游星×部屋・住まいの整え方26テーマ（プロプレミアムの解説文庫）"),
        new("fortune-curve", "一生運気カーブ", "0〜100歳の流年九星×本命卦の吉凶方位一致度を独自5段階で描く折れ線（プロプレミアム）"),
        new("age-periods", "年齢期ブロック（0〜100歳）", "9年ごとの11期。各年の流年九星・太歳・歳破と本命卦の方位の関係と、中宮星9種×本命卦の深読み"),
        new("sanyuan", "三元九運の推移", "生涯が重なる各運の中宮星と、本命卦の八宅方位との関係、各運の解説文庫"),
        new("xuankong-life", "現住居の玄空飛星×流年", "家の向きを登録した場合のみ。運・山・向の九宮と、直近10年の太歳・歳破方位"),
        new("complete-guide", "完全ガイド（八游星・玄空 山星×向星）", "八游星8種の完全ガイドと、登録した玄空盤の各宮の山星×向星の組合せ（プロプレミアム）"),
        new("domain-reading", "領域リーディング", "八方位×人生領域を、本命卦の游星の配当で読む（プロプレミアム）"),
    ];

    /// <summary>
    /// Every chapter of both lists starts enabled, in catalog order, and the custom chapter's title
    /// and body start empty. Each call builds fresh lists.
    /// </summary>
    public static ReportLayoutSettings CreateDefault()
    {
        return new ReportLayoutSettings(
            StandardChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
            LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
            string.Empty,
            string.Empty);
    }
}
