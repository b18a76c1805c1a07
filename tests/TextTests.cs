/*
 * Tests for the professional and compatibility reading text generators, checking the section
 * headings and key phrases each one produces from charts built by the calculation engine. Charts
 * come from one shared engine and the standard ruleset, with birth time fixed at noon and reading
 * year 2026. WithPremium sets the static premium flag explicitly for each generator call, so
 * results do not depend on the state another test left behind.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FengshuiPro.Text.Library;
using FortuneKit.Domain;

namespace FengshuiPro.Tests;

public class TextTests
{
    /// <summary>
    /// One static engine serves every test, both for building charts and for the Analyze calls.
    /// </summary>
    private static readonly FengshuiCalculationEngine Engine = new();
    private static FengshuiChart Chart(string name, int y, int m, int d, Gender g) =>
        Engine.Calculate(new BirthProfile(name, new DateOnly(y, m, d), new TimeOnly(12, 0), g),
            new DefaultRuleSetCatalog().GetRequired("FENGSHUI_STANDARD").Profile, 2026, new XuankongInput(180, 2024));

    /// <summary>
    /// Runs f with the global premium flag set to on, then restores the earlier value in finally,
    /// even if f throws, so later code sees the flag unchanged.
    /// </summary>
    private static T WithPremium<T>(bool on, Func<T> f)
    {
        bool saved = PremiumReadingLibrary.Enabled;
        PremiumReadingLibrary.Enabled = on;
        try { return f(); } finally { PremiumReadingLibrary.Enabled = saved; }
    }

    [Fact]
    public void ProfessionalTextHasSectionsAndNamesKuaAndBestDirection()
    {
        var chart = Chart("山田", 1982, 1, 16, Gender.Male); // kua 1 坎, 生気 東南
        var text = WithPremium(false, () => new ProfessionalReadingTextGenerator().Generate(chart, "恋愛"));
        foreach (var h in new[] { "【本命卦の総論（恋愛）】", "【東西四命と方位の基本】", "【四吉方の活かし方】", "【四凶方への備え】", "【住まいと方位（玄空飛星）】", "【年運（流年）】", "【テーマ別の深掘り（恋愛）】", "【鑑定にあたって】" })
            Assert.Contains(h, text);
        Assert.Contains("山田様の本命卦は、1・坎", text);
        Assert.Contains("最良の方位（生気）は東南", text);
        Assert.StartsWith("【本命卦の総論", text);
        Assert.EndsWith("地図としてお使いください。", text);
    }

    [Fact]
    public void CompatibilityTextJoinsTheAnalysisOfTwoCharts()
    {
        var a = Chart("太郎", 1982, 1, 16, Gender.Male);
        var b = Chart("花子", 1988, 3, 20, Gender.Female);
        var result = Engine.Analyze(a, b);
        var text = WithPremium(false, () => new CompatibilityReadingTextGenerator().Generate(a, b, result));
        // Line endings are normalized to \n before matching, since the expected string uses \n and
        // the generated text may use CRLF.
        Assert.StartsWith("【相性の総論】\n" + result.Summary, text.Replace("\r\n", "\n"));
        Assert.Contains($"・太郎様：本命卦は{a.Gua.KuaNumber}・{a.Gua.Trigram.Kanji()}", text);
        Assert.Contains($"・花子様：本命卦は{b.Gua.KuaNumber}・{b.Gua.Trigram.Kanji()}", text);
        // Every relation note and every theme score line from the analysis must appear in the
        // joined text.
        Assert.All(result.Relations, r => Assert.Contains(r.Note, text));
        Assert.All(result.Themes, t => Assert.Contains($"・{t.Theme}：{t.Score}点（{t.Grade}）", text));
        Assert.Contains(result.ClashNote, text);
        Assert.Contains("【鑑定にあたって】", text);
    }

    [Fact]
    public void PremiumGateAddsDeepReadingsOnlyWhenEnabled()
    {
        var a = Chart("太郎", 1982, 1, 16, Gender.Male);
        var b = Chart("花子", 1988, 3, 20, Gender.Female);
        var result = Engine.Analyze(a, b);
        foreach (var gen in new Func<string>[] { () => new ProfessionalReadingTextGenerator().Generate(a, "恋愛"), () => new CompatibilityReadingTextGenerator().Generate(a, b, result) })
        {
            // gen runs twice on the same charts, once with the flag off and once with it on, so
            // the two texts can be compared.
            var off = WithPremium(false, gen);
            var on = WithPremium(true, gen);
            Assert.DoesNotContain(PremiumDeepDive.HeadingSuffix + "】", off);
            Assert.Contains("【住まいの整え方の深読み】", on);
            // Stripping the deep-dive sections from the premium text must give back exactly the
            // plain text; the stripped result is converted from \n to the platform newline to
            // match the generator output.
            Assert.Equal(off, PremiumDeepDive.ExcludeDeepDiveSections(on).Replace("\n", Environment.NewLine));
        }
        var pro = WithPremium(true, () => new ProfessionalReadingTextGenerator().Generate(a, "恋愛"));
        // Only the professional reading is checked for these deep-dive headings, and each must
        // name the reading year 2026.
        Assert.Contains("【中宮星の巡りの深読み】\n■2026年\u3000流年「", pro.Replace("\r\n", "\n"));
        Assert.Contains("【三元九運の深読み】\n■2026年の運\u3000三元九運「9運", pro.Replace("\r\n", "\n"));
    }
}
