/*
 * Drives the live cockpit from the view: a one-second UI-thread timer calls the shell view model's
 * cockpit Tick while the control is loaded, and unloading stops both this timer and the cockpit's
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FengshuiPro.Presentation.ViewModels;

namespace FengshuiPro.Desktop.Views;

public partial class LiveCockpitView : UserControl
{
    private readonly DispatcherTimer _timer;

    public LiveCockpitView()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.LiveCockpit.Tick();
        // The timer runs only while the control is in the visual tree and restarts each time it is
        // loaded again.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            (DataContext as ShellViewModel)?.LiveCockpit.StopTimerCommand.Execute(null);
        };
    }
}
