/*
 * Loads the rule-set settings layout and picks its tab from the navigation target.
 */
using System.Windows;
using System.Windows.Controls;
using FengshuiPro.Presentation.Navigation;

namespace FengshuiPro.Desktop.Views;

public partial class RuleSetSettingsView : UserControl
{
    public RuleSetSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>遷移先の画面に応じて同画面内の該当タブを直接開く。</summary>
    public void SelectTabFor(AppScreen screen)
    {
        // LicenseAcquisition opens the second tab; every other screen falls back to the first.
        RuleSetTabs.SelectedIndex = screen == AppScreen.LicenseAcquisition ? 1 : 0;
    }
}
