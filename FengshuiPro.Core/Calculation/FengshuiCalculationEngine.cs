/*
 * The calculation engine: the life gua from birth year and gender (year boundary Lichun on 2/4 or
 * the lunar new year), the eight-house table, the flying-star plate (下卦盤; 替卦 only as a note),
 * the three-cycle period, and the annual and monthly star rows. Tables come from FengshuiStarTables.
 */
using System.Globalization;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Domain;

namespace FengshuiPro.Core.Calculation;

public sealed class FengshuiCalculationEngine : IFengshuiCalculationEngine
{
    public const string MasterVersionText = "fengshui-master.v1";
    /// <summary>
    /// Number of annual rows Calculate attaches, starting at the chart's year.
    /// </summary>
    private const int AnnualYears = 10;
    /// <summary>
    /// Used only for the lunar-new-year boundary in YearStart.
    /// </summary>
    private static readonly ChineseLunisolarCalendar Lunar = new();

    /// <summary>
    /// Steps run in order: life gua, warnings, chart year, optional house plate, eight-house table,
    /// then annual rows. Annuals start empty and are filled through a with-copy, because
    /// BuildAnnualRange reads the chart's BaZhai.
    /// </summary>
    public FengshuiChart Calculate(BirthProfile profile, CalculationProfile calc, int? baseYear = null, XuankongInput? house = null)
    {
        var gua = ComputeBenmingGua(profile, calc);
        var warnings = new List<string>();
        // Unknown gender is not Female, so ComputeBenmingGua uses the male formula for it.
        if (profile.Gender == Gender.Unknown && calc.GenderRule == GenderRule.ByGender)
            warnings.Add("性別が未指定のため、男性の公式で本命卦を出しています。");
        var boundary = YearStart(profile.BirthDate.Year, calc.YearBoundary);
        // Warns within one day either side of the boundary: with Lichun, births on Feb 3, 4 or 5
        // are flagged.
        if (Math.Abs(profile.BirthDate.DayNumber - boundary.DayNumber) <= 1)
            warnings.Add($"年境界（{boundary:M月d日}）の前後に生まれています。年によって境界が1日ずれるため、本命卦を確かめてください。");
        // Without baseYear, the chart year and the house period depend on the machine's current
        // date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var year = baseYear ?? EffectiveYear(today, calc.YearBoundary);
        XuankongChart? xk = null;
        if (house is not null)
        {
            if (double.IsFinite(house.FacingDegrees))
            {
                // The period year is the house's occupancy year, else baseYear, else this year,
                // Lichun-adjusted unless PeriodBoundary is Gregorian. A non-finite facing only
                // warns here, while BuildXuankong would throw.
                var periodYear = house.OccupancyYear ?? baseYear
                    ?? (calc.PeriodBoundary == PeriodBoundaryMode.Gregorian ? today.Year : EffectiveYear(today, YearBoundaryMode.Lichun));
                xk = BuildXuankong(PeriodForYear(periodYear), house.FacingDegrees, calc);
            }
            else warnings.Add("家の向きが数値でないため、玄空飛星盤は作っていません。");
        }
        var bazhai = new BaZhaiChart(gua, FengshuiStarTables.BaZhaiDirections(gua.Trigram));
        var chart = new FengshuiChart(profile, calc, gua, bazhai, xk, year, [], warnings, MasterVersionText);
        return chart with { Annuals = BuildAnnualRange(chart, year, AnnualYears) };
    }

    public BenmingGua ComputeBenmingGua(BirthProfile profile, CalculationProfile calc)
    {
        var year = EffectiveYear(profile.BirthDate, calc.YearBoundary);
        var female = profile.Gender == Gender.Female && calc.GenderRule == GenderRule.ByGender;
        // The double modulo keeps r in 0–8 even for negative years. E.g. 1990: r = 1, male
        // Wrap9(10) = 1, female Wrap9(5) = 5, which the next line turns into 8.
        var r = ((year % 9) + 9) % 9;
        // Same as the digit-sum formulas (male 10−X/9−X, female 5+X/6+X); 5 becomes 2 for men, 8 for women.
        var kua = female ? Wrap9(r + 4) : Wrap9(11 - r);
        if (kua == 5) kua = female ? 8 : 2;
        var trigram = NineStarBoards.TrigramOfStar(kua)!.Value;
        var note = calc.YearBoundary == YearBoundaryMode.Lichun
            ? "年の境目を立春（2月4日）としています。"
            : "年の境目を旧正月（春節）としています。";
        // The counted year differs from the calendar year only for births before the boundary.
        if (year != profile.BirthDate.Year) note += $"境目より前の生まれのため、{year}年の生まれとして数えます。";
        note += calc.GenderRule == GenderRule.ByGender ? "男女別の公式を用いています。" : "男性の公式を男女共通に用いています。";
        return new BenmingGua(kua, trigram, trigram.HomeDirection(), trigram.Element(), trigram.Group(), profile.Gender, year, note);
    }

    public XuankongChart BuildXuankong(int period, double facingDegrees, CalculationProfile calc)
    {
        if (period is < 1 or > 9) throw new ArgumentOutOfRangeException(nameof(period), period, "運は1〜9で指定してください。");
        if (!double.IsFinite(facingDegrees)) throw new ArgumentOutOfRangeException(nameof(facingDegrees), facingDegrees, "向きの角度が数値ではありません。");
        // The sitting is the mountain opposite the facing, and the period board flies forward. The
        // mountain and facing stars fly from the base stars in the sitting and facing sectors.
        var facing = FengshuiStarTables.MountainAt(facingDegrees);
        var sitting = FengshuiStarTables.SittingOf(facing);
        var baseBoard = FengshuiStarTables.Fly(period, forward: true);
        var mountain = FlyFrom(baseBoard[sitting.Sector], sitting);
        var water = FlyFrom(baseBoard[facing.Sector], facing);
        // The centre palace comes first with a null direction, then one palace per Direction8
        // value.
        var palaces = new List<FlyingStarPalace> { new(null, baseBoard.Center, mountain.Center, water.Center) };
        palaces.AddRange(Enum.GetValues<Direction8>().Select(d => new FlyingStarPalace(d, baseBoard[d], mountain[d], water[d])));

        // Finds the outer palaces holding the current period's mountain and facing stars; First
        // throws if no outer palace holds that star.
        var mountainAt = palaces.First(p => !p.IsCenter && p.MountainStar == period).Direction!.Value;
        var waterAt = palaces.First(p => !p.IsCenter && p.FacingStar == period).Direction!.Value;
        // Switch arms are tried in order, so a plate matching the first pattern and another gets
        // the first note. When no pattern matches, the note just names both palaces.
        var notes = new List<string>
        {
            (mountainAt == sitting.Sector, waterAt == facing.Sector, mountainAt == facing.Sector, waterAt == sitting.Sector) switch
            {
                (true, true, _, _) => "旺山旺向：当運の山星が座に、向星が向に到る吉の盤です。",
                (_, _, true, true) => "上山下水：当運の山星が向に、向星が座に回る盤です。配置の工夫で補います。",
                (_, true, true, _) => "双星到向：当運の山星・向星がともに向の宮に集まります。",
                (true, _, _, true) => "双星到坐：当運の山星・向星がともに座の宮に集まります。",
                _ => $"当運の山星は{mountainAt.Kanji()}、向星は{waterAt.Kanji()}にあります。",
            },
        };
        // Folds the difference into −180..180 and takes its size, so the offset is 0–180 whichever
        // side the facing lies. E.g. facing 358°, centre 0°: 358 + 540 = 898, mod 360 = 178, minus
        // 180 = −2, size 2.
        var offset = Math.Abs(((facingDegrees - facing.CenterDegrees) % 360 + 540) % 360 - 180);
        // The test is strictly above 4.5°, so exactly 4.5° is not a 兼向.
        var jianXiang = offset > 4.5;
        if (jianXiang) notes.Add($"向きが{facing.Name}の中心から{offset:0.#}°ずれた兼向です。");
        // TiGua only adds a note; the plate stays the 下卦 plate.
        if (calc.XuankongPlate == XuankongPlateMode.TiGua)
            notes.Add(jianXiang ? "替卦を選ぶ設定ですが、本ソフトは下卦盤で作盤しています（替卦は注記のみ）。" : "替卦を選ぶ設定ですが、兼向ではないため下卦盤のとおりです。");
        return new XuankongChart(period, facing, sitting, baseBoard.Center, palaces, notes);
    }

    /// <summary>
    /// Periods are twenty years long, counted from 1864 and wrapping after 9; Floor and the double
    /// modulo cover years before 1864. E.g. 2024: 160/20 = 8, giving period 9; 1863: floor(−0.05) =
    /// −1, also period 9.
    /// </summary>
    public int PeriodForYear(int year) => (int)(((Math.Floor((year - 1864) / 20.0) % 9) + 9) % 9) + 1;

    public IReadOnlyList<AnnualRow> BuildAnnualRange(FengshuiChart chart, int startYear, int years)
    {
        // Rows run from startYear to startYear + years − 1.
        if (years < 1) throw new ArgumentOutOfRangeException(nameof(years), years, "年数は1以上で指定してください。");
        var bz = chart.BaZhai;
        return Enumerable.Range(startYear, years).Select(y =>
        {
            var center = FengshuiStarTables.AnnualCenterStar(y);
            var branch = FengshuiStarTables.YearBranch(y);
            var duke = FengshuiStarTables.BranchDirection(branch);
            var breaker = FengshuiStarTables.Opposite(duke);
            var board = NineStarBoards.For(center);
            // The array is nullable because the five-yellow direction can be absent. The row's
            // best direction is the first of the four auspicious directions outside these, or
            // bz.Best when all four are excluded.
            Direction8?[] avoid = [duke, breaker, board.FiveYellowDirection];
            var best = bz.FourAuspicious.FirstOrDefault(d => !avoid.Contains(d.Direction)) ?? bz.Best;
            var note = $"{branch.Kanji()}年・中宮{NineStarBoards.ShortName(center)}。太歳{duke.Kanji()}（{bz.Of(duke).Star.Kanji()}）・" +
                       $"歳破{breaker.Kanji()}（{bz.Of(breaker).Star.Kanji()}）・五黄{board.FiveYellowLabel}。";
            return new AnnualRow(y, center, duke, breaker, best.Direction, best.Star, note);
        }).ToList();
    }

    public IReadOnlyList<MonthlyRow> BuildMonthlyFortunes(FengshuiChart chart, int year)
    {
        // 寅月（2月）の中宮：子午卯酉年＝八白、辰戌丑未年＝五黄、寅申巳亥年＝二黒。以後月ごとに一つ退く。
        var first = ((int)FengshuiStarTables.YearBranch(year) % 3) switch { 0 => 8, 1 => 5, _ => 2 };
        // The centre star falls by one each month through Wrap9: a first star of 8 gives 8, 7 … 1,
        // 9, 8, 7, 6.
        return Enumerable.Range(1, 12).Select(m =>
        {
            var center = Wrap9(first - (m - 1));
            var branch = FengshuiCodes.BranchAt(m + 1);
            var board = NineStarBoards.For(center);
            var breaker = FengshuiStarTables.Opposite(FengshuiStarTables.BranchDirection(branch));
            // When the board has no five-yellow direction, the month breaker is the caution
            // direction instead.
            var caution = board.FiveYellowDirection ?? breaker;
            var note = $"{branch.Kanji()}月・中宮{NineStarBoards.ShortName(center)}。" +
                       (board.FiveYellowDirection is { } f ? $"五黄{f.Kanji()}（{chart.BaZhai.Of(f).Star.Kanji()}）に注意。" : $"五黄が中宮のため月破{breaker.Kanji()}に注意。");
            // Rows are dated February to December of the year and then January of the next: for
            // 2024, 2024-02 … 2024-12, 2025-01.
            return new MonthlyRow(m == 12 ? year + 1 : year, m == 12 ? 1 : m + 1, center, caution, note);
        }).ToList();
    }

    public FengshuiCompatibilityResult Analyze(FengshuiChart a, FengshuiChart b) => FengshuiCompatibilityAnalyzer.Analyze(a.Gua, b.Gua);

    /// <summary>山星・向星の飛び方：その星の定位の宮で同じ元の山が陽なら順飛、陰なら逆飛（五黄は元の山の陰陽）。</summary>
    private static FengshuiStarTables.FlyResult FlyFrom(int star, Mountain24 mountain)
    {
        var yang = NineStarBoards.TrigramOfStar(star) is { } t
            ? FengshuiStarTables.MountainYangForDirectionYuan(t.HomeDirection(), mountain.Yuan)
            : mountain.IsYang;
        return FengshuiStarTables.Fly(star, yang);
    }

    /// <summary>
    /// Dates before the boundary belong to the previous year, e.g. 2000-02-03 with Lichun counts as
    /// 1999.
    /// </summary>
    private static int EffectiveYear(DateOnly date, YearBoundaryMode mode) =>
        date < YearStart(date.Year, mode) ? date.Year - 1 : date.Year;

    private static DateOnly YearStart(int year, YearBoundaryMode mode)
    {
        // Lichun is fixed to Feb 4 in every year.
        if (mode == YearBoundaryMode.Lichun) return new DateOnly(year, 2, 4);
        if (year is < 1901 or > 2100)
            throw new ArgumentOutOfRangeException(nameof(year), year, "旧正月の年境界は1901〜2100年の生まれにだけ使えます。");
        // Converts month 1, day 1 of the lunar year to a Gregorian date, which is the lunar new
        // year.
        return DateOnly.FromDateTime(Lunar.ToDateTime(year, 1, 1, 0, 0, 0, 0));
    }

    /// <summary>
    /// Maps any integer into 1–9 cyclically: 0 → 9, 10 → 1, −1 → 8.
    /// </summary>
    private static int Wrap9(int n) => ((n - 1) % 9 + 9) % 9 + 1;
}
