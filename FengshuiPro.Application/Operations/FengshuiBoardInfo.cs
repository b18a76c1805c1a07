using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// 玄空飛星の年版を共通板面へ変換した表示用情報。
/// </summary>
public sealed record AnnualBoardInfo(
    int Year, int CenterStar, NineStarBoard Board,
    Direction8 GrandDuke, Direction8 YearBreaker,
    EightStar GrandDukeStar, EightStar YearBreakerStar,
    Direction8 HighlightDirection, EightStar HighlightStar,
    string FiveYellowLabel, Direction8? FiveYellow,
    IReadOnlyList<DirectionReading> UsableAuspicious);

/// <summary>
/// 月運の玄空飛星版。吉星の利用可能方位を保持します。
/// </summary>
public sealed record MonthBoardInfo(
    int FengshuiYear, int MonthIndex, string Branch, DateOnly Start, DateOnly End,
    int CenterStar, NineStarBoard Board, string FiveYellowLabel, Direction8? FiveYellow,
    IReadOnlyList<DirectionReading> UsableAuspicious)
{
    /// <summary>表示題名。</summary>
    public string Title => $"{Branch}月（{Start.Month}月{Start.Day}日頃〜{End.Month}月{End.Day}日頃）";
}
