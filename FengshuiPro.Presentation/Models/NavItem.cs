using FengshuiPro.Presentation.Navigation;

namespace FengshuiPro.Presentation.Models;

/// <summary>サイドバーの1項目（画面と表示名）。</summary>
public sealed record NavItem(AppScreen Screen, string Label);
