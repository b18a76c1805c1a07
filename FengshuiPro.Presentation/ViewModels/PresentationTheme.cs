namespace FengshuiPro.Presentation.ViewModels;

/// <summary>プレゼンテーション表示のテーマ（図盤／今年／今月／方位）。</summary>
public enum PresentationTheme
{
    /// <summary>図盤。</summary>
    ChartMap,

    /// <summary>今年。</summary>
    ThisYear,

    /// <summary>今月。</summary>
    ThisMonth,

    /// <summary>方位。</summary>
    DirectionGuide,
}
