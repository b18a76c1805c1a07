namespace FengshuiPro.Presentation.Models;

/// <summary>売上ダッシュボードの月次表行。</summary>
public sealed record MonthlyRevenueRow(string Month, int Count, long Revenue);
