namespace FengshuiPro.Presentation.Models;

/// <summary>
/// DirectionRow — 方位結果（一列）。
/// </summary>
/// <param name="Direction">方位名（翻譯後，例：北）</param>
/// <param name="Star">星卡 star key</param>
/// <param name="StarName">星卡名稱（例：生氣為本）</param>
/// <param name="RankLabel">吉/凶/大吉/大凶</param>
/// <param name="Element">五行（翻譯後）</param>
/// <param name="Domain">健康/財富/學業/感情</param>
/// <param name="IsAuspicious">IsBenefit()</param>
public sealed record DirectionRow(
    string Direction,
    string Star,
    string StarName,
    string RankLabel,
    string Element,
    string Domain,
    bool IsAuspicious);
