/*
 * Turns the chart's best and worst BaZhai directions into branch values and compares them with a
 * twelve-step index taken from the date alone. The checks run in a fixed order, so an earlier
 * match hides the later ones.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 日付ごとの印（◎・○・△）を、本命卦の八宅の生気・絶命方位の十二支から算定します。
/// </summary>
public static class FengshuiDayMarks
{
    public readonly record struct DayMark(string Mark, string Note, string Branch);

    /// <summary>
    /// <paramref name="chart"/> と <paramref name="date"/> からその日の <see cref="DayMark"/> を算定して返します。
    /// 日の十二支が生気方位と同じなら◎、絶命方位と同じなら△、生気方位と三合なら○、それ以外は・です。
    /// </summary>
    public static DayMark Evaluate(FengshuiChart chart, DateOnly date)
    {
        // The branch enum value is compared directly with the 0–11 day index. Directions outside
        // the switch fall back to Zi.
        int bestIdx = (int)DirectionToBranch(chart.BaZhai.Best.Direction);
        int worstIdx = (int)DirectionToBranch(chart.BaZhai.Worst.Direction);
        // DayNumber counts days from 0001-01-01 (a 卯 day, index 3) and is never negative, so the
        // remainder is always 0–11. For example, DayNumber 739000 gives 7.
        int dayBranch = (date.DayNumber + 3) % 12;

        string mark;
        string note;
        // If best and worst map to the same branch, the day still gets ◎. A worst-direction day is
        // marked △ before the triad check can apply.
        if (dayBranch == bestIdx)
        {
            mark = "◎"; note = "生気方位と同じ十二支の日（始動・発展に良い）";
        }
        else if (dayBranch == worstIdx)
        {
            mark = "△"; note = "絶命方位の十二支（無理を避ける）";
        }
        else if (IsTriadic(dayBranch, bestIdx))
        {
            mark = "○"; note = "生気方位と三合の十二支（協力・前進に良い）";
        }
        else
        {
            mark = "・"; note = "";
        }
        // The name is looked up with the same 0–11 index, so BranchNames needs at least twelve
        // entries.
        return new DayMark(mark, note, FengshuiCodes.BranchNames[dayBranch]);
    }

    /// <summary>
    /// 方角（東北・東・東南・南・西南・西・西北・北）を、同じ方向を指す地支（丑・卯・辰・午・未・酉・戌・子）へ対応付ける。
    /// </summary>
    public static EarthBranch DirectionToBranch(Direction8 d) => d switch
    {
        Direction8.North => EarthBranch.子,
        Direction8.Northeast => EarthBranch.丑,
        Direction8.East => EarthBranch.卯,
        Direction8.Southeast => EarthBranch.辰,
        Direction8.South => EarthBranch.午,
        Direction8.Southwest => EarthBranch.未,
        Direction8.West => EarthBranch.酉,
        Direction8.Northwest => EarthBranch.戌,
        _ => EarthBranch.子
    };

    /// <summary>
    /// Values four apart count as a triad. With b = 0, a = 4 or 8 is true and a = 0 is false.
    /// Adding 12 keeps the dividend between 1 and 23 when a &lt; b.
    /// </summary>
    private static bool IsTriadic(int a, int b) => ((a - b + 12) % 4 == 0) && a != b;
}
