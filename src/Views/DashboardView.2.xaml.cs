/*
 * Drives the dashboard page through a DashboardViewModel assembled here from fresh services around
 * the single ActivityLogService instance, set as DataContext. Live meters come from a one-second
 * DispatcherTimer that runs SampleResourcesCommand only while the view is visible. The heavier
 * RefreshCommand is queued by RefreshIfStale, and only once LastRefreshedUtc is over 20 seconds
 * old. Both the Loaded handler and visibility changes call RefreshIfStale, so quick back-and-forth
 * navigation triggers at most one refresh per window.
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
        // The same HealthService object is handed to the view model and to RecommendationService,
        // so they share its state.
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
        // Ticks sample resources only; the full refresh is never triggered from here, so meters
        // update regardless of staleness.
        _meterTimer.Tick += (_, _) => _vm.SampleResourcesCommand.Execute(null);

        Loaded += (_, _) =>
        {
            // Loaded fires on every visibility flip — IsVisibleChanged handles the
            // start/stop; here we only do the stale-checked refresh.
            RefreshIfStale();
        };
        // Loaded does not restart the timer; restarting happens only in OnIsVisibleChanged.
        Unloaded += (_, _) => _meterTimer.Stop();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming visible resumes per-second sampling and possibly a refresh; becoming hidden
        // halts sampling entirely.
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
        // Inclusive boundary: after a refresh at t=0, a showing at t=20 s is skipped and one at
        // t=21 s queues RefreshCommand.
        if (DateTime.UtcNow - _vm.LastRefreshedUtc <= StaleAfter) return;
        // Fire on the dispatcher slightly after layout settles — Loaded sometimes
        // races ahead of the WPF tree's first arrange for nested UserControls.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            _vm.RefreshCommand.Execute(null)));
    }
}
