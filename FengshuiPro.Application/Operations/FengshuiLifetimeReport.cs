/*
 * Holds the fixed names for the lifetime report: its theme, the premium-only notice, the group
 * labels and the split of ages 0 to 100 into eleven numbered periods.
 */
using FengshuiPro.Core;
using FengshuiPro.Rulesets;

namespace FengshuiPro.Application.Operations;

public sealed record MailReadingPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CharCount,
    DateTimeOffset CreatedAt,
    string Message);

public static class FengshuiLifetimeReport
{
    public const string Theme = "一生鑑定";
    public const string PremiumOnlyMessage = "一生鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string GroupAxis = "生涯軸";
    public const string GroupDirectionLife = "方位領域";
    public const string GroupBlockSummary = "生涯年齢期";
    public const string GroupSanyuan = "三元九運";
    public const string GroupXuankongHouse = "玄空住居";
    public const string GroupXuankongPalace = "玄空住居九宮";
    public const string GroupXuankongYears = "玄空住居流年";
    public const string GroupDeepDomain = "文庫分野";
    public const string GroupDeepDirection = "文庫方位";
    public const string GroupDeepRoom = "文庫部屋";
    public const string GroupDeepAnnual = "文庫流年";
    public const string GroupDeepPeriod = "文庫九運";
    public const string GroupDeepXuankong = "文庫玄空";
    public const string GroupDeepHome = "文庫住まい";

    public const int BlockCount = 11;

    /// <summary>
    /// Appends the number to a fixed prefix to form a per-period group label, so 3 gives 生涯期3.
    /// </summary>
    public static string BlockRowsGroup(int blockNumber) => $"生涯期{blockNumber}";

    /// <summary>
    /// Periods are 9 years long and both ends are inclusive: index 0 covers 0–8 and index 9 covers
    /// 81–89. The last period, index 10, is stretched to 90–100 so that age 100 is included.
    /// </summary>
    public static (int Start, int End) BlockAges(int blockIndex)
    {
        return (blockIndex * 9, blockIndex == BlockCount - 1 ? FengshuiLifetimeCurve.LastAge : blockIndex * 9 + 8);
    }
}
