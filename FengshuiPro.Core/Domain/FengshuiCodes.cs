/*
 * Maps branch and stem enums to their kanji and indexes, wraps any integer into range, and derives
 * yin or yang from parity.
 */
namespace FengshuiPro.Core.Domain;

public static class FengshuiCodes
{
    public static readonly IReadOnlyList<string> BranchNames =
        ["子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"];
    public static readonly IReadOnlyList<string> StemNames =
        ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];

    public static string Kanji(this EarthBranch branch) => BranchNames[(int)branch];
    public static string Kanji(this HeavenStem stem) => StemNames[(int)stem];
    public static int Index(this EarthBranch branch) => (int)branch;
    public static int Index(this HeavenStem stem) => (int)stem;

    /// <summary>
    /// The double modulo keeps negatives in range: BranchAt(-1) gives ((-1 % 12) + 12) % 12 = 11,
    /// which is 亥.
    /// </summary>
    public static EarthBranch BranchAt(int index) => (EarthBranch)(((index % 12) + 12) % 12);
    public static HeavenStem StemAt(int index) => (HeavenStem)(((index % 10) + 10) % 10);

    /// <summary>
    /// Even ordinals are yang: 子 (0) is yang and 丑 (1) is yin.
    /// </summary>
    public static bool IsYang(this EarthBranch branch) => (int)branch % 2 == 0;
    public static bool IsYang(this HeavenStem stem) => (int)stem % 2 == 0;
}
