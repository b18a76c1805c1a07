/*
 * Checks the calculation engine against fixed expected values: kua number, trigram and best
 * direction from birth data, the Lichun year boundary, a Xuankong chart, annual and monthly star
 * rows, and the lunar rule set's year range. Chart builds each test chart with the time fixed at
 * noon and a rule set chosen by id from the default catalog, so each case varies only date, gender
 * and rule set.
 */
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Rulesets;
using FortuneKit.Domain;

namespace FengshuiPro.Tests;

public class EngineTests
{
    private static readonly IFengshuiCalculationEngine Engine = new FengshuiCalculationEngine();
    private static CalculationProfile Rules(string id = "FENGSHUI_STANDARD") => new DefaultRuleSetCatalog().GetRequired(id).Profile;
    private static FengshuiChart Chart(int y, int m, int d, Gender g, string id = "FENGSHUI_STANDARD") =>
        Engine.Calculate(new BirthProfile("t", new DateOnly(y, m, d), new TimeOnly(12, 0), g), Rules(id));

    /// <summary>
    /// The values fit the usual kua rule: 1985 male is 10 − (8+5 → 13 → 4) = 6, female is 5 + 4 =
    /// 9, and for 2001 male the rule gives 9 − 1 = 8.
    /// </summary>
    [Theory]
    [InlineData(1982, 1, 16, Gender.Male, 1, "坎", "東南")]
    [InlineData(1985, 6, 15, Gender.Male, 6, "乾", "西")]
    [InlineData(1985, 6, 15, Gender.Female, 9, "離", "東")]
    [InlineData(1990, 6, 15, Gender.Female, 8, "艮", "西南")]
    [InlineData(2001, 6, 15, Gender.Male, 8, "艮", "西南")]
    public void SelfTestGoldensMatch(int y, int m, int d, Gender g, int kua, string trigram, string best)
    {
        var c = Chart(y, m, d, g);
        Assert.Equal((kua, trigram, best), (c.Gua.KuaNumber, c.Gua.Trigram.Kanji(), c.BaZhai.Best.Direction.Kanji()));
    }

    [Fact]
    public void LichunSplitsTheYearOnFourthOfFebruary()
    {
        // Under the standard rule set, 3 February 1982 still counts as 1981, so male kua is 10 −
        // (8+1) = 1; 4 February counts as 1982, so it is 10 − (8+2 → 10 → 1) = 9.
        var before = Chart(1982, 2, 3, Gender.Male).Gua;
        var after = Chart(1982, 2, 4, Gender.Male).Gua;
        Assert.Equal((1981, 1), (before.EffectiveYear, before.KuaNumber));
        Assert.Equal((1982, 9), (after.EffectiveYear, after.KuaNumber));
    }

    [Fact]
    public void PeriodEightSittingNorthFacingSouthHasBothStarsAtFacing()
    {
        // Period 8 with a facing of 180 degrees faces 午 (south) and sits on 子; the south palace
        // gets facing and mountain star 8, which the first note reports.
        var xk = Engine.BuildXuankong(8, 180, Rules());
        Assert.Equal(("午", "子"), (xk.FacingMountain.Name, xk.SittingMountain.Name));
        Assert.Equal((8, 4, 3), (xk.Center.BaseStar, xk.Center.MountainStar, xk.Center.FacingStar));
        var s = xk.At(Direction8.South);
        Assert.Equal((3, 8, 8), (s.BaseStar, s.MountainStar, s.FacingStar));
        Assert.Equal(9, xk.Palaces.Count);
        Assert.StartsWith("双星到向", xk.Notes[0]);
    }

    [Fact]
    public void AnnualRangeStartsAtGivenYear()
    {
        // Three rows starting at 2024, the first with centre star 3; a count of 0 must throw
        // ArgumentOutOfRangeException.
        var rows = Engine.BuildAnnualRange(Chart(1985, 6, 15, Gender.Male), 2024, 3);
        Assert.Equal([2024, 2025, 2026], rows.Select(r => r.Year));
        Assert.Equal((3, Direction8.Southeast, Direction8.Northwest), (rows[0].CenterStar, rows[0].GrandDukeDirection, rows[0].YearBreakerDirection));
        Assert.Throws<ArgumentOutOfRangeException>(() => Engine.BuildAnnualRange(Chart(1985, 6, 15, Gender.Male), 2024, 0));
    }

    [Fact]
    public void LunarBoundaryRejectsYearsOutsideItsCalendar()
    {
        // The lunar rule set also puts 16 January 1982 in 1981 and rejects 1890 as outside its
        // calendar with ArgumentOutOfRangeException.
        Assert.Equal(1981, Chart(1982, 1, 16, Gender.Male, "FENGSHUI_LUNAR").Gua.EffectiveYear);
        Assert.Throws<ArgumentOutOfRangeException>(() => Chart(1890, 6, 15, Gender.Male, "FENGSHUI_LUNAR"));
    }

    [Fact]
    public void MonthlyCentreStarsStartFromTheYearBranchAndGoBack()
    {
        var c = Chart(1979, 11, 3, Gender.Female);
        var rows = Engine.BuildMonthlyFortunes(c, 2026);
        // The twelve rows count down from 8 and wrap from 1 to 9; the last row is January of the
        // next year, and the first month's star differs by year (5 in 2024, 2 in 2025).
        Assert.Equal([8, 7, 6, 5, 4, 3, 2, 1, 9, 8, 7, 6], rows.Select(r => r.CenterStar));
        Assert.Equal((2027, 1), (rows[11].Year, rows[11].Month));
        Assert.Equal((5, 2), (Engine.BuildMonthlyFortunes(c, 2024)[0].CenterStar, Engine.BuildMonthlyFortunes(c, 2025)[0].CenterStar));
    }
}
