/*
 * Shared string constants: three chapter keys, the group names inside each chapter, the
 * premium-only notice text, and the ids and display names of two premium design themes. Because
 * each value is const, it is copied into callers at compile time, so changing a key means
 * rebuilding every assembly that uses it.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// プレミアム限定の章。プロプレミアム以外には出さない。
/// </summary>
public static class FengshuiPremiumChapters
{
    /// <summary>運気カーブの章キー。</summary>
    public const string KeyFortuneCurve = "fortune-curve";

    /// <summary>完全ガイドの章キー。</summary>
    public const string KeyCompleteGuide = "complete-guide";

    /// <summary>領域読みの章キー。</summary>
    public const string KeyDomainReading = "domain-reading";

    /// <summary>運気カーブ章のグループ名。</summary>
    public const string GroupCurveSvg = "運気カーブ図";

    /// <summary>
    /// Another fortune-curve chapter group, beside the figure and note groups.
    /// </summary>
    public const string GroupCurveBlock = "運気カーブ期";

    /// <summary>
    /// Note group of the fortune-curve chapter.
    /// </summary>
    public const string GroupCurveNote = "運気カーブ注記";

    /// <summary>完全ガイド章のグループ名。</summary>
    public const string GroupStarGuide = "八游星ガイド";

    /// <summary>
    /// Room-level group belonging to the complete-guide star guide.
    /// </summary>
    public const string GroupStarGuideRoom = "八游星ガイド部屋";

    /// <summary>
    /// Complete-guide chapter group for the Xuankong guide.
    /// </summary>
    public const string GroupXuankongGuide = "玄空ガイド";

    /// <summary>領域読み章のグループ名（方位領域）。</summary>
    public const string GroupDomainDirection = "領域方位";

    /// <summary>領域読み章のグループ名（領域読み）。</summary>
    public const string GroupDomainReading = "領域読み";

    /// <summary>プレミアム限定を示す固定文言。</summary>
    public const string PremiumOnlyMessage = "この章はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
}

/// <summary>
/// プロプレミアム限定デザインテーマ（翡翠緑・朱漆）の id と表示名。
/// </summary>
public static class FengshuiPremiumDesignThemeCatalog
{
    /// <summary>翡翠緑テーマ id（プロプレミアム限定）。</summary>
    public const string HisuiMidoriId = "hisui-midori";

    /// <summary>翡翠緑テーマの画面・UI 日本語表記（プロプレミアム限定）。</summary>
    public const string HisuiMidoriDisplayName = "翡翠緑（プレミアム限定）";

    /// <summary>朱漆テーマ id（プロプレミアム限定）。</summary>
    public const string ShuUrushiId = "shu-urushi";

    /// <summary>朱漆テーマの画面・UI 日本語表記（プロプレミアム限定）。</summary>
    public const string ShuUrushiDisplayName = "朱漆（プレミアム限定）";
}
