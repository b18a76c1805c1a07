/*
 * Scores how well two people match from each person's trigram, group and element, then builds
 * labelled notes, graded score rows and advisory text. Analyze drives everything: it gets the
 * element relation, the trigram pairing (PeiGua) and the shared directions, and derives all scores
 * from one base total. PeiGua and SharedDirections both read each trigram's eight-direction star
 * table from FengshuiStarTables. The class keeps no state, so calls can be made in any order.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Core.Services;

/// <summary>
/// 二人の相性を、同群／五行／配卦法／共通吉方位でまとめて分析する純粋関数群。
/// 配卦法は八宅派の相性技法（流派により異なる）。
/// </summary>
internal static class FengshuiCompatibilityAnalyzer
{
    public static FengshuiCompatibilityResult Analyze(BenmingGua a, BenmingGua b)
    {
        var sameGroup = a.Group == b.Group;
        // The element relation gives both a score bonus and the text for the relation note and the
        // work row.
        var (elementKind, elementLabel, elementBonus, personalityComment, harmonyComment) = ElementRelation(a.Element, b.Element);

        var pei = PeiGua(a.Trigram, b.Trigram);
        var shared = SharedDirections(a.Trigram, b.Trigram);

        var relations = new List<CompatibilityRelation>
        {
            new("群", sameGroup ? "同群（相性良）" : "異群（要配慮）",
                $"{a.Group.Label()}×{b.Group.Label()}",
                sameGroup
                    ? "吉方位を共有しやすく、住まい・寝室の向きを揃えやすい。"
                    : "吉方位がずれやすいので、共有空間の方位は折衷が要る。"),
            new("五行", elementLabel, $"{a.Element.Kanji()}×{b.Element.Kanji()}", personalityComment),
            new(
                "配卦",
                $"{pei.StarAtoB.Kanji()}配（{(pei.IsAuspicious ? "吉配" : "凶配")}）",
                $"{a.Trigram.Kanji()}命→{b.Trigram.Kanji()}命／{b.Trigram.Kanji()}命→{a.Trigram.Kanji()}命：{pei.StarBtoA.Kanji()}配",
                $"{pei.StarAtoB.DomainText()}。八宅の配卦法（八宅派の相性技法・流派により異なります）による傾向です。"),
            new(
                "方位",
                "共通の吉方位",
                shared.Auspicious.Count == 0 ? "重なりなし" : string.Join("・", shared.Auspicious.Select(d => d.Kanji())),
                "二人の八宅吉方位（游星マップ）が重なる方角。玄関・寝室など共有スペースの参考に。"),
            new(
                "方位",
                "共通の凶方位",
                shared.Inauspicious.Count == 0 ? "重なりなし" : string.Join("・", shared.Inauspicious.Select(d => d.Kanji())),
                "二人の八宅凶方位（游星マップ）が重なる方角。水回り・収納など控えめな用途の参考に。"),
        };

        // The base is 50, plus 20 for the same group or minus 5 otherwise, plus the element bonus,
        // plus the pairing score. For example, same group, generating elements and a GreatestLuck
        // star give 50+20+12+24=106, which is clamped to 98.
        var score = 50 + (sameGroup ? 20 : -5) + elementBonus + PeiGuaScore(pei);
        score = Math.Clamp(score, 5, 98);

        var rows = new List<CompatibilityScoreRow>
        {
            new("総合", score, Grade(score), sameGroup ? "方位観の相性が良い" : "方位観の調整が鍵"),
        };

        // The love row adds 10 for a YanNian star from A to B, 4 for any other auspicious pairing
        // and subtracts 3 otherwise. IsAuspicious needs both directions to be auspicious, so a
        // YanNian A→B that is inauspicious B→A still gets the 10.
        var yanNianAtoB = pei.StarAtoB == EightStar.YanNian;
        rows.Add(new CompatibilityScoreRow(
            "恋愛・結婚",
            Math.Clamp(score + (yanNianAtoB ? 10 : pei.IsAuspicious ? 4 : -3), 5, 99),
            Grade(score + (yanNianAtoB ? 10 : pei.IsAuspicious ? 4 : -3)),
            yanNianAtoB ? "延年の和合配合" : pei.IsAuspicious ? $"{pei.StarAtoB.Kanji()}配で穏やかに支え合う" : "丁寧な歩み寄りで深まる"));
        rows.Add(new CompatibilityScoreRow(
            "協力・仕事",
            Math.Clamp(score + elementBonus, 5, 99),
            Grade(score + elementBonus),
            harmonyComment));
        rows.Add(new CompatibilityScoreRow(
            "価値観",
            Math.Clamp(sameGroup ? score + 8 : score - 6, 5, 99),
            Grade(sameGroup ? score + 8 : score - 6),
            sameGroup ? "暮らしの感覚が近い" : "違いを尊重すると良い"));

        var effect = sameGroup
            ? "同じ群のため、住居選び・部屋の用途・寝る向きで吉方位を共有しやすい。"
            : "群が異なるぶん、片方の吉方位がもう片方の凶方位になりやすい。寝室は本命卦の弱い側を優先するなど折衷を。";
        if (shared.Auspicious.Count > 0)
        {
            effect += $" 特に{string.Join("・", shared.Auspicious.Select(d => d.Kanji()))}は二人共通の吉方位。";
        }

        // ElementRelation reports an overcoming relation in either direction as Overcome, so the
        // text covers both orders.
        var challenge = elementKind == ElementKind.Overcome
            ? $"五行が{a.Element.Kanji()}剋{b.Element.Kanji()}（または逆）で、片方が強く出やすい。役割分担で中和を。"
            : "大きな相剋はなく、致命的な不和要素は見当たらない。";
        if (!pei.IsAuspicious)
        {
            challenge += $" 配卦は{pei.StarAtoB.Kanji()}配（凶配）にあたり、{pei.StarAtoB.DomainText()}の傾向に軽い注意を。";
        }

        var summary = $"{a.Trigram.Kanji()}命（{a.Group.Label()}）と{b.Trigram.Kanji()}命（{b.Group.Label()}）の組み合わせ。" +
                      $"総合相性はおよそ{score}点。配卦は{pei.StarAtoB.Kanji()}配（{(pei.IsAuspicious ? "吉配" : "凶配")}）。";
        var conclusion = sameGroup ? "方位の相性が良く、住まいの工夫を共有しやすい関係です。" : "方位観の違いを歩み寄りで埋めると安定します。";
        var assurance = "（相性は傾向であり、関係づくりの努力で十分に補えます。）";

        return new FengshuiCompatibilityResult(Name(a), Name(b), relations, rows, effect, challenge, summary + conclusion + assurance, pei, shared);
    }

    /// <summary>
    /// Each side looks up the other's home direction in its own star table. The two stars can
    /// differ, and the pairing counts as auspicious only when both are auspicious.
    /// </summary>
    internal static PeiGuaMatch PeiGua(Trigram a, Trigram b)
    {
        var aSeesB = PairingStar(a, b);
        var bSeesA = PairingStar(b, a);
        return new PeiGuaMatch(aSeesB, bSeesA, aSeesB.IsAuspicious() && bSeesA.IsAuspicious());
    }

    private static EightStar PairingStar(Trigram from, Trigram to)
        => FengshuiStarTables.BaZhaiDirections(from).First(d => d.Direction == to.HomeDirection()).Star;

    /// <summary>
    /// Only the A→B star sets the score, which runs from -22 to 24. A rank not listed scores 0.
    /// </summary>
    private static int PeiGuaScore(PeiGuaMatch m) => m.StarAtoB.Rank() switch
    {
        FortuneRank.GreatestLuck => 24,
        FortuneRank.GreatLuck => 18,
        FortuneRank.MiddleLuck => 12,
        FortuneRank.SmallLuck => 6,
        FortuneRank.SmallMisfortune => -4,
        FortuneRank.MiddleMisfortune => -10,
        FortuneRank.GreatMisfortune => -16,
        FortuneRank.GreatestMisfortune => -22,
        _ => 0,
    };

    internal static SharedDirections SharedDirections(Trigram a, Trigram b)
    {
        // ToDictionary throws on a duplicate direction, and the indexers below throw
        // KeyNotFoundException if a table lacks any Direction8 value.
        var mapA = FengshuiStarTables.BaZhaiDirections(a).ToDictionary(d => d.Direction, d => d.Star);
        var mapB = FengshuiStarTables.BaZhaiDirections(b).ToDictionary(d => d.Direction, d => d.Star);
        var auspicious = Enum.GetValues<Direction8>().Where(d => mapA[d].IsAuspicious() && mapB[d].IsAuspicious()).ToList();
        // A direction that is auspicious for one person and inauspicious for the other is in
        // neither list.
        var inauspicious = Enum.GetValues<Direction8>().Where(d => !mapA[d].IsAuspicious() && !mapB[d].IsAuspicious()).ToList();
        return new SharedDirections(auspicious, inauspicious);
    }

    private static string Name(BenmingGua g) => $"{g.Trigram.Kanji()}命";

    private enum ElementKind { Same, Generate, Generated, Overcome, Overcame }

    /// <summary>
    /// Generates and Overcomes are checked in both orders, so swapping x and y gives the same
    /// result. The returned Kind is used only to pick the challenge text.
    /// </summary>
    private static (ElementKind Kind, string Label, int Bonus, string Personality, string Harmony) ElementRelation(FiveElement x, FiveElement y)
    {
        if (x == y)
        {
            return (ElementKind.Same, "比和（同気）", 8, "同じ五行で気が合いやすい。", "息が合う");
        }
        if (Generates(x, y) || Generates(y, x))
        {
            return (ElementKind.Generate, "相生（助け合い）", 12, "一方が他方を生じる相生で、自然に支え合える。", "支え合える");
        }
        if (Overcomes(x, y) || Overcomes(y, x))
        {
            return (ElementKind.Overcome, "相剋（刺激）", -8, "相剋で刺激は強いが、役割分担で活かせる。", "役割分担が鍵");
        }
        return (ElementKind.Same, "中立", 0, "強い相生相剋はない。", "穏やか");
    }

    // 木→火→土→金→水→木
    private static bool Generates(FiveElement a, FiveElement b)
        => (a == FiveElement.Wood && b == FiveElement.Fire)
           || (a == FiveElement.Fire && b == FiveElement.Earth)
           || (a == FiveElement.Earth && b == FiveElement.Metal)
           || (a == FiveElement.Metal && b == FiveElement.Water)
           || (a == FiveElement.Water && b == FiveElement.Wood);

    private static bool Overcomes(FiveElement a, FiveElement b)
        => (a == FiveElement.Wood && b == FiveElement.Earth)
           || (a == FiveElement.Earth && b == FiveElement.Water)
           || (a == FiveElement.Water && b == FiveElement.Fire)
           || (a == FiveElement.Fire && b == FiveElement.Metal)
           || (a == FiveElement.Metal && b == FiveElement.Wood);

    /// <summary>
    /// Thresholds apply from the top: 85 or more is S, 72 is A, 58 is B, 42 is C and below that is
    /// D. For example, 70 grades as B.
    /// </summary>
    private static string Grade(int score) => score >= 85 ? "S" : score >= 72 ? "A" : score >= 58 ? "B" : score >= 42 ? "C" : "D";
}
