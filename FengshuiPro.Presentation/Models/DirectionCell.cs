namespace FengshuiPro.Presentation.Models;

/// <summary>
/// DirectionCell — 3×3 grid cell (八宅面盤結果)。
/// </summary>
/// <param name="GridRow">0(上)/1(中)/2(下)</param>
/// <param name="GridCol">0(左)/1(中)/2(右)</param>
/// <param name="Direction">八方位名（中宮=dash）</param>
/// <param name="Star">星卡 star key</param>
/// <param name="StarName">翻譯後星卡名稱（例：生氣為本）</param>
/// <param name="RankLabel">吉/凶/大吉/大凶</param>
/// <param name="Element">五行</param>
/// <param name="Domain">Wealth/Career/Relationship/Health/Study/Wellbeing</param>
/// <param name="IsAuspicious">IsBenefit()</param>
/// <param name="IsHome">中宮=true</param>
public sealed record DirectionCell(
    int GridRow,
    int GridCol,
    string Direction,
    string Star,
    string StarName,
    string RankLabel,
    string Element,
    string Domain,
    bool IsAuspicious,
    bool IsHome);
