/*
 * Turns a computed feng shui chart into an ordered list of report lines, each with a category tag,
 * heading, subheading and body. Build runs three passes in a fixed order, all appending to one
 * shared list, so the report follows the call order: the lifetime curve chart with its notes and
 * period summaries, then the eight-star guide with optional room and palace texts, then advice per
 * direction and per life area. The life-area advice rests on DomainKeywords: a star belongs to an
 * area when its domain text contains one of that area's keywords. A small record for library
 * category listings sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FengshuiPro.Core.Domain;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Services;
using FengshuiPro.Text;
using FengshuiPro.Text.Library;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>プレミアム鑑定書の章行（SVG図・八宅方位表・ガイド）。</summary>
public static class FengshuiPremiumChapterLines
{
    // 領域の意味を担うキーワード。表記の部分一致で吉星・凶星を引く。
    private static readonly (string Key, string[] Good, string[] Bad)[] DomainKeywords =
    {
        ("overall", new[] { "発展", "活力" }, new[] { "厄災" }),
        ("love", new[] { "恋愛", "結婚", "和合" }, new[] { "色情" }),
        ("work", new[] { "事業", "学業" }, new[] { "負債", "破財" }),
        ("money", new[] { "財運", "財産" }, new[] { "散財", "破財", "負債" }),
        ("health", new[] { "健康", "無病" }, new[] { "虚弱", "健康悪化" }),
        ("social", new[] { "人間関係", "和合" }, new[] { "口舌", "争い" }),
        ("home", new[] { "安定", "平穏" }, new[] { "火災", "事故", "盗難" }),
    };

    /// <summary>
    /// Display order for the eight directional stars (four auspicious, then four inauspicious), so
    /// each loop over StarOrder yields exactly eight stars.
    /// </summary>
    private static readonly EightStar[] StarOrder = { EightStar.ShengQi, EightStar.TianYi, EightStar.YanNian, EightStar.FuWei, EightStar.HuoHai, EightStar.LiuSha, EightStar.WuGui, EightStar.JueMing };

    /// <summary>
    /// The order of these calls is the chapter order in the report, because every section appends
    /// to the same list.
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> Build(FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        var lines = new List<ReadingLineDto>();
        AddFortuneCurve(lines, chart, engine);
        AddCompleteGuide(lines, chart);
        AddDomainReading(lines, chart);
        return lines;
    }

    private static void AddFortuneCurve(List<ReadingLineDto> lines, FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        // The curve is computed once, and every note, year list and period summary below reads
        // from this same set of points.
        var curve = FengshuiLifetimeCurve.Compute(chart, engine);
        lines.Add(new ReadingLineDto("運気カーブ図", "運気カーブ", "", ChartSvgBuilder.LifetimeCurveSvg(curve)));
        lines.Add(new ReadingLineDto("運気カーブ注記", "この図の読み方", "独自指標",
            "独自指標：その年の流年中宮の九星の定位方位・太歳・歳破の3つが、本命卦の吉方（生気・天医・延年・伏位）に当たる度合いを、独自に5段階へ数えたものです。吉凶の宣告ではなく、方位を整える時期を見渡すための目安としてお使いください。"));
        lines.Add(new ReadingLineDto("運気カーブ注記", "5段階の目安", "一致度1〜5",
            string.Join("　", Enumerable.Range(1, 5).Select(l => $"{l}＝{FengshuiLifetimeCurve.LevelLabel(l)}")) + "。中宮星の定位方位が吉方なら2点、太歳の方位・歳破の方位が吉方ならそれぞれ1点を数え、合計に1を足した値です。"));
        lines.Add(new ReadingLineDto("運気カーブ注記", "一致度5の年（先頭5件）", "",
            YearsText(curve, 5)));
        lines.Add(new ReadingLineDto("運気カーブ注記", "一致度1の年（先頭5件）", "",
            YearsText(curve, 1)));
        foreach (var block in FengshuiLifetimeCurve.BlockAverages(curve))
        {
            // Age bounds are inclusive, so a point whose age equals a block's EndAge is counted in
            // that block.
            var inBlock = curve.Where(p => p.Age >= block.StartAge && p.Age <= block.EndAge).ToList();
            // Level 3 years fall into neither count, so highCount plus lowCount can be smaller
            // than the number of years in the block.
            int highCount = inBlock.Count(p => p.Level >= 4);
            int lowCount = inBlock.Count(p => p.Level <= 2);
            // Years whose center star is 5 are listed by calendar year; if there are none, a fixed
            // sentence is written instead.
            var fiveYears = inBlock.Where(p => p.CenterStar == 5).Select(p => $"{p.Year}年").ToList();
            lines.Add(new ReadingLineDto("運気カーブ期", $"第{block.BlockNumber}期　{block.StartAge}〜{block.EndAge}歳",
                $"平均{block.AverageLevel:0.0}",
                $"{inBlock.First().Year}〜{inBlock.Last().Year}年。一致度4以上の年が{highCount}回、2以下の年が{lowCount}回。"
                + (fiveYears.Count == 0 ? "流年中宮に五黄が入る年はありません。" : "流年中宮に五黄が入る年は" + string.Join("・", fiveYears) + "です。")));
        }
    }
    /// <summary>
    /// Takes the first five points at the given level in curve order, not sorted by anything else.
    /// For example, if eight years match, only the first five appear.
    /// </summary>
    private static string YearsText(IReadOnlyList<LifetimeCurvePoint> points, int level)
    {
        var inLevel = points.Where(p => p.Level == level).Take(5).ToList();
        return inLevel.Count == 0 ? "0〜100歳の範囲に該当する年はありません。" : string.Join("・", inLevel.Select(p => $"{p.Year}年（{p.Age}歳）"));
    }

    private static void AddCompleteGuide(List<ReadingLineDto> lines, FengshuiChart chart)
    {
        var gua = chart.Gua;
        var baZhai = chart.BaZhai;
        var xuankong = chart.Xuankong;
        foreach (var star in StarOrder)
        {
            // Every star in StarOrder is expected to hold a direction in the chart; First takes
            // the first match.
            var d = baZhai.Directions.First(x => x.Star == star);
            // Auspicious stars get usage advice and inauspicious stars get a caution, and the
            // chosen text is embedded in the body sentence.
            string view = star.IsAuspicious() ? ReadingMaster.AuspiciousUse(star) : ReadingMaster.InauspiciousCaution(star);
            lines.Add(new ReadingLineDto("八游星ガイド", star.Kanji() + "（" + star.StarName() + "）", d.Direction.Kanji() + "　" + star.RankLabel(),
                $"{star.Element().Kanji()}の星で、{star.DomainText()}を司ります。{view}。本命卦{gua.Trigram.Kanji()}（{gua.KuaNumber}）では{d.Direction.Kanji()}の方位にあたります。"));
        }
        // Room texts appear only when the premium library is on; star and room pairs with no entry
        // are skipped.
        if (PremiumReadingLibrary.Enabled)
        {
            foreach (var star in StarOrder)
            foreach (var key in PremiumReadingKeys.RoomKeys)
            {
                var e = StarRoomLibrary.Find(star, key);
                if (e != null)
                    lines.Add(new ReadingLineDto("八游星ガイド部屋", star.Kanji(), PremiumReadingKeys.RoomLabel(key), e.Body));
            }
        }
        // Palace notes need both the library and flying-star data. The center palace is labelled
        // plainly, while every other palace also names the eight-house star on its direction.
        if (PremiumReadingLibrary.Enabled && xuankong != null)
        foreach (var p in xuankong.Palaces)
        {
            var e = XuankongPairLibrary.Find(p.MountainStar, p.FacingStar);
            if (e != null)
            {
                string where = p.IsCenter ? "中宮" : p.PositionLabel + "の宮（本命卦では" + baZhai.Of(p.Direction.Value).Star.Kanji() + "）";
                lines.Add(new ReadingLineDto("玄空ガイド", where, $"山{p.MountainStar}・向{p.FacingStar}", e.Title + "\n" + e.Body));
            }
        }
    }

    /// <summary>運勢（領域）ごとに歓迎する／注意する九星を返す。</summary>
    public static (IReadOnlyList<EightStar> Auspicious, IReadOnlyList<EightStar> Inauspicious) StarsForDomain(string domainKey)
    {
        // First throws InvalidOperationException for a key that is not in DomainKeywords. Matching
        // is an ordinal substring test, so one star can serve several areas. For example, a star
        // whose text contains 破財 counts as bad for both work and money.
        var def = DomainKeywords.First(d => d.Key == domainKey);
        // 吉星は吉の星のうち領域のキーワードを含むもの。凶星は凶の星のうち領域の凶意のキーワードを含むもの。
        var good = StarOrder.Where(s => s.IsAuspicious() && def.Good.Any(k => s.DomainText().Contains(k, StringComparison.Ordinal))).ToList();
        var bad = StarOrder.Where(s => !s.IsAuspicious() && def.Bad.Any(k => s.DomainText().Contains(k, StringComparison.Ordinal))).ToList();
        return (good, bad);
    }

    private static void AddDomainReading(List<ReadingLineDto> lines, FengshuiChart chart)
    {
        // For each direction, collects the areas its star supports and the areas it warns about;
        // only the list that matches the star's polarity is written.
        foreach (var d in chart.BaZhai.Directions)
        {
            var domains = new List<string>();
            var avoidFor = new List<string>();
            foreach (var key in PremiumReadingKeys.DomainKeys)
            {
                var (good, bad) = StarsForDomain(key);
                if (good.Contains(d.Star)) domains.Add(PremiumReadingKeys.DomainLabel(key));
                if (bad.Contains(d.Star)) avoidFor.Add(PremiumReadingKeys.DomainLabel(key));
            }
            string use;
            if (d.Star.IsAuspicious())
                use = (domains.Count == 0 ? "" : string.Join("・", domains) + "を支える方位。") + ReadingMaster.AuspiciousUse(d.Star) + "。";
            else
                use = (avoidFor.Count == 0 ? "" : string.Join("・", avoidFor) + "で気をつけたい方位。") + ReadingMaster.InauspiciousCaution(d.Star) + "。";
            lines.Add(new ReadingLineDto("領域方位", d.Direction.Kanji(), d.Star.Kanji() + "（" + d.Star.RankLabel() + "）", use));
        }
        // One summary line per area. An area with no supporting star shows "—", and one with no
        // star to avoid shows "特になし". Only the first good star and the first bad star in StarOrder
        // add advice text.
        foreach (var key in PremiumReadingKeys.DomainKeys)
        {
            var (goodStars, badStars) = StarsForDomain(key);
            string support = goodStars.Count == 0 ? "—" : string.Join("・", goodStars.Select(s => s.Kanji() + "＝" + chart.BaZhai.Directions.First(x => x.Star == s).Direction.Kanji()));
            string avoid = badStars.Count == 0 ? "特になし" : string.Join("・", badStars.Select(s => s.Kanji() + "＝" + chart.BaZhai.Directions.First(x => x.Star == s).Direction.Kanji()));
            var sb = new StringBuilder();
            sb.Append($"気をつける方位：{avoid}。");
            if (goodStars.Count > 0) sb.Append(ReadingMaster.AuspiciousUse(goodStars[0])).Append('。');
            if (badStars.Count > 0) sb.Append(ReadingMaster.InauspiciousCaution(badStars[0])).Append('。');
            lines.Add(new ReadingLineDto("領域読み", PremiumReadingKeys.DomainLabel(key), "支える方位：" + support, sb.ToString()));
        }
    }
}

/// <summary>
/// Pairs a category's internal name with its display name and item count.
/// </summary>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);
