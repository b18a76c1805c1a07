/*
 * Code-behind that only loads this view's XAML layout; no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace FengshuiPro.Desktop.Views;

public partial class ReportStudioView : UserControl
{
    public ReportStudioView()
    {
        InitializeComponent();
    }
}
