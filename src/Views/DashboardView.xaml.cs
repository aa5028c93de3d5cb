/*
 * Runs the dashboard page by building a DashboardViewModel from new service objects and making it
 * the DataContext. All services share the ActivityLogService instance. Two cadences hang off that
 * view model. A one-second DispatcherTimer executes SampleResourcesCommand while the view is
 * visible. RefreshCommand is queued by RefreshIfStale only when LastRefreshedUtc is more than 20
 * seconds old. Loaded and visibility changes both go through RefreshIfStale, so repeated showings
 * within the window cost nothing beyond the meter ticks.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

/// <summary>Live overview dashboard. Re-pulls all three queries each time the
/// view is shown — landing actions (sfc/DiagTrack/internet reset) elsewhere change
/// these numbers, and the dashboard is the place that should notice. Skips the work
/// when a refresh landed within the last stale window so flipping Dashboard → Scan
/// → Dashboard doesn't hammer WMI three times.</summary>
[SupportedOSPlatform("windows")]
public partial class DashboardView : UserControl
{
    // 20 s matches "the user just looked at this and is still taking it in" — short
    // enough that an after-the-fact change (e.g. someone fixed the issue in a Scan
    // tab then came back here) gets picked up; long enough to not refetch on every
    // mode flick.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(20);

    private readonly DashboardViewModel _vm;
    private readonly DispatcherTimer _meterTimer;

    public DashboardView()
    {
        InitializeComponent();
        var log = ActivityLogService.Instance;
        // One HealthService goes to both the view model and RecommendationService, so both work on
        // the same instance.
        var health = new HealthService(log);
        _vm = new DashboardViewModel(
            new SystemInfoService(),
            health,
            log,
            new ResourceMonitor(),
            new RecommendationService(health, log, null));
        DataContext = _vm;

        // Independent 1 Hz timer for the live resource meters. Stays running as long
        // as the view is visible; stops on Unloaded. The full dashboard refresh on
        // a slower cadence (tied to IsVisibleChanged below) keeps cardinality/visible-
        // session counts from chattering when nobody's looking.
        _meterTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        // A tick only samples the meters and never runs the full refresh, so meters keep moving
        // even inside the stale window.
        _meterTimer.Tick += (_, _) => _vm.SampleResourcesCommand.Execute(null);

        Loaded += (_, _) =>
        {
            // Loaded fires on every visibility flip — IsVisibleChanged handles the
            // start/stop; here we only do the stale-checked refresh.
            RefreshIfStale();
        };
        // Only OnIsVisibleChanged restarts the timer; Loaded only does the stale-checked refresh.
        Unloaded += (_, _) => _meterTimer.Stop();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Showing restarts sampling and may queue a refresh; hiding stops sampling so nothing
        // ticks while the meters are off screen.
        if (IsVisible)
        {
            RefreshIfStale();
            _meterTimer.Start();
        }
        else
        {
            _meterTimer.Stop();
        }
    }

    private void RefreshIfStale()
    {
        // The test is inclusive: with a refresh recorded at t=0, showing at t=15 s or exactly t=20
        // s returns early, while t=25 s queues RefreshCommand.
        if (DateTime.UtcNow - _vm.LastRefreshedUtc <= StaleAfter) return;
        // Fire on the dispatcher slightly after layout settles — Loaded sometimes
        // races ahead of the WPF tree's first arrange for nested UserControls.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            _vm.RefreshCommand.Execute(null)));
    }
}
