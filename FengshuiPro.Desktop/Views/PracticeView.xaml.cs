/*
 * Loads the practice layout and lets callers open a chosen tab.
 */
using System.Windows;
using System.Windows.Controls;

namespace FengshuiPro.Desktop.Views;

public partial class PracticeView : UserControl
{
    public PracticeView()
    {
        InitializeComponent();
    }

    /// <summary>指定したタブを直接開く。範囲外なら最も近い端のタブへ。</summary>
    public void SelectTab(int index)
    {
        // With 4 tabs, -2 opens tab 0 and 9 opens tab 3; at least one tab is required.
        PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
    }
}
