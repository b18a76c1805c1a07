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
