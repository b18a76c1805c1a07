namespace FengshuiPro.Presentation.Models;

/// <summary>
/// FortuneDirectionRow — 東四宅 / 西四宅吉凶方位。
/// </summary>
/// <param name="Direction">方位名（翻譯後）</param>
/// <param name="Star">星卡 star key</param>
/// <param name="RankLabel">"吉"或"凶"（星卡原始，不翻譯）</param>
/// <param name="Domain">Wealth/Career/Relationship/Health（星卡原始，英文）</param>
public sealed record FortuneDirectionRow(
    string Direction,
    string Star,
    string RankLabel,
    string Domain);
