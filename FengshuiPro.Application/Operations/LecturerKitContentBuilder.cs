/*
 * Produces the content for teaching worksheets. The worksheet record holds the fill-in fields,
 * hint steps and quiz items, and packs them with the chart's birth data into a PDF request. The
 * static builder supplies the kua-number arithmetic and deterministic four-choice quizzes,
 * trimming the candidate pool with PickFour when it has more than four entries.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Domain;

namespace FengshuiPro.Application.Operations;

public sealed record LecturerKitWorksheet(
    IReadOnlyList<LecturerKitFieldDto> Fields,
    IReadOnlyList<LecturerKitHintDto> HintSteps,
    IReadOnlyList<LecturerKitQuizDto> Quiz)
{
    /// <summary>穴埋めセル数。</summary>
    public int MaskedCellCount => Fields.Count(f => f.IsMasked);
    public int TotalCellCount => Fields.Count;

    /// <summary>
    /// Birth date and gender come from the chart's input, so they cannot disagree with the chart;
    /// the worksheet's lists are passed on unchanged.
    /// </summary>
    public LecturerKitPdfRequest ToPdfRequest(
        string materialLabel,
        FengshuiChart chart,
        LecturerKitLevel level,
        int exampleYear,
        string outputDirectory,
        FortuneKit.Application.Operations.PractitionerProfile? profile = null,
        string? designThemeId = null)
        => new(
            materialLabel,
            chart.Input.BirthDate,
            chart.Input.Gender,
            level,
            exampleYear,
            Fields,
            HintSteps,
            Quiz,
            outputDirectory,
            profile,
            false,
            designThemeId);
}

/// <summary>
/// 穴埋めワークシート・空間情報ヒント・理解度チェックを一括生成するビルダ。
/// </summary>
public static class LecturerKitContentBuilder
{
    private static readonly int[] KuaNumbers = { 1, 2, 3, 4, 6, 7, 8, 9 };

    /// <summary>
    /// 命盤から穴埋めワークシートを作る。初級は本命卦だけ、中級は本命卦・東西四命・五行・生気と絶命の方位・
    /// 流年中宮の九星を伏せる（表紙の説明と同じ）。性別と計算に使う年は手がかりとして常に見せる。
    /// </summary>
    public static LecturerKitWorksheet Build(FengshuiChart chart, IFengshuiCalculationEngine engine, LecturerKitLevel level, int year)
    {
        var g = chart.Gua;
        bool mid = level == LecturerKitLevel.Intermediate;
        bool male = g.Gender != Gender.Female || chart.Profile.GenderRule != GenderRule.ByGender;
        int yy = g.EffectiveYear % 100, last = DigitReduce(yy / 10 + yy % 10), raw = RawKua(g.EffectiveYear, male);
        int center = engine.BuildAnnualRange(chart, year, 1)[0].CenterStar;
        string best = chart.BaZhai.Best.Direction.Kanji(), centerLabel = $"{center}・{NineStarBoards.ShortName(center)}";
        var fields = new List<LecturerKitFieldDto>
        {
            new("性別", GenderLabel(g.Gender), false),
            new("計算に使う年", $"{g.EffectiveYear}年", false),
            new("本命卦", $"{g.KuaNumber}・{g.Trigram.Kanji()}", true),
            new("東西四命", g.Group.Label(), mid),
            new("五行", g.Element.Kanji(), mid),
            new("生気の方位", best, mid),
            new("絶命の方位", chart.BaZhai.Worst.Direction.Kanji(), mid),
            new($"{year}年の流年中宮", centerLabel, mid),
        };
        string formula = g.EffectiveYear < 2000 ? (male ? "10－X" : "5＋X") : (male ? "9－X" : "6＋X");
        var hints = new List<LecturerKitHintDto>
        {
            new("1", "年の境目を確かめる", $"{chart.Input.BirthDate:yyyy/M/d}生まれ → {g.EffectiveYear}年として数える", g.BoundaryNote),
            new("2", "西暦下2桁の桁和", $"{yy / 10}＋{yy % 10} → X＝{last}", "和が2桁になったら、1桁になるまで桁を足し直します。"),
            new("3", "男女別の式", $"{formula}＝{raw}", $"1999年までと2000年からで式が変わります。ここでは{GenderLabel(male ? Gender.Male : Gender.Female)}の式を使い、9を超えたら9を引きます。"),
            new("4", "5の扱い", raw == 5 ? $"5 → {g.KuaNumber}" : $"{raw}（5ではないのでそのまま）", "卦数5には卦が無いため、男性は2（坤）、女性は8（艮）に置き換えます。"),
        };
        var quiz = new List<LecturerKitQuizDto>
        {
            MakeQuiz("1", "本命卦の卦数はどれでしょう。", KuaNumbers.Select(n => n.ToString()).ToList(), g.KuaNumber.ToString(), g.EffectiveYear,
                $"{g.EffectiveYear}年・{GenderLabel(g.Gender)}の式で{g.KuaNumber}（{g.Trigram.Kanji()}）になります。"),
            MakeQuiz("2", "生気（最良）の方位はどれでしょう。", Enum.GetValues<Direction8>().Select(d => d.Kanji()).ToList(), best, g.EffectiveYear + 1,
                $"{g.Trigram.Kanji()}の八宅盤では、生気は{best}に巡ります。"),
            MakeQuiz("3", $"{year}年の流年中宮の九星はどれでしょう。", Enumerable.Range(1, 9).Select(n => $"{n}・{NineStarBoards.ShortName(n)}").ToList(), centerLabel, year,
                "流年の中宮星は毎年ひとつずつ戻ります（9→8→…→1→9）。"),
        };
        return new LecturerKitWorksheet(fields, hints, quiz);
    }

    /// <summary>桁還元（桁和を1桁になるまで繰り返す）。</summary>
    public static int DigitReduce(int n)
    {
        // Negative input reduces like its absolute value, 0 returns 0, and 99 goes to 18 and then
        // to 9.
        n = Math.Abs(n);
        while (n > 9)
        {
            int sum = 0;
            while (n > 0) { sum += n % 10; n /= 10; }
            n = sum;
        }
        return n;
    }

    /// <summary>西暦下2桁の桁和から卦数を求める（2000年前後で式が切り替わる）。</summary>
    public static int RawKua(int effectiveYear, bool male)
    {
        // Only the last two digits count: 1985 gives 8+5=13, reduced to 4, so male is 10-4=6; 2005
        // gives 5, so female is 6+5=11.
        int yy = effectiveYear % 100;
        int last = DigitReduce(yy / 10 + yy % 10);
        int bodyNumber = effectiveYear < 2000
            ? (male ? 10 - last : 5 + last)
            : (male ? 9 - last : 6 + last);
        // Shifting down by one before the modulo keeps results in 1..9, so 11 becomes 2 while 9
        // stays 9.
        int m9 = bodyNumber - 1;
        return ((m9 % 9) + 9) % 9 + 1; // C#の剰余は被除数の符号付き
    }

    /// <summary>
    /// 候補から4択クイズを決定的に生成（seed で選択肢の並びを回転）。
    /// </summary>
    private static LecturerKitQuizDto MakeQuiz(string no, string question,
        IReadOnlyList<string> candidates, string correct, int seed, string explanation)
    {
        var set = candidates.Count <= 4 ? candidates.ToList() : PickFour(candidates, correct);
        // With four choices and seed 5 the rotation is 1, so the first candidate lands last, under
        // エ.
        int rot = set.Count == 0 ? 0 : seed % set.Count;
        var ordered = set.Skip(rot).Concat(set.Take(rot)).ToList();
        string[] labels = { "ア", "イ", "ウ", "エ" };
        var choices = ordered.Select((t, i) => new LecturerKitQuizChoiceDto(labels[i], t, t == correct)).ToList();
        var c = choices.First(ch => ch.IsCorrect);
        return new LecturerKitQuizDto(no, question, choices, $"{c.Label}　{c.Text}", explanation);
    }

    /// <summary>正解を起点にプールを1件おきに拾い、重複を除いて最大4件にする。</summary>
    private static List<string> PickFour(IReadOnlyList<string> candidates, string correct)
    {
        int i0 = candidates.ToList().IndexOf(correct);
        var picked = new List<string> { correct };
        for (int k = 1; picked.Count < 4 && k < candidates.Count; k++)
            picked.Add(candidates[(i0 + k * 2 + candidates.Count) % candidates.Count]);
        return picked.Distinct().Take(4).ToList();
    }

    private static string GenderLabel(Gender g) => g switch { Gender.Male => "男性", Gender.Female => "女性", _ => "未指定" };
}
