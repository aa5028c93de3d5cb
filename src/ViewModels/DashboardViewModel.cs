using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.Views.Controls;

namespace WinRepairSuite.ViewModels;

/// <summary>
/// Dashboard: the product's front door — what this machine is, how it is doing, and what to
/// do next. Every health value on this page is measured on the user's device. Nothing is
/// cloud-simulated and nothing is fabricated.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class DashboardViewModel : ObservableObject
{
    // Design constraint: every card on this page is backed by a real measured value or the
    // placeholder '-', so nothing here carries sample or simulated state. The greeting and
    // machine name are real (no account system is wired up, so "Welcome back" carries no
    // name); alerts and the recent-activity feed fill in when their services have something
    // real to report, and stay empty until then.
    private readonly ISystemInfoService _systemInfo;
    private readonly IHealthService _health;
    private readonly IActivityLogService _activityLog;
    private readonly IResourceMonitor _resources;
    private readonly RecommendationService _recommendations;

    // The most recent real counter reading, kept so recommendations can be built from the
    // actual CPU/memory/disk/network pressure instead of log counts.
    private ResourceSnapshot? _lastSample;

    public DashboardViewModel(
        ISystemInfoService systemInfo,
        IHealthService health,
        IActivityLogService activityLog,
        IResourceMonitor resources,
        RecommendationService recommendations)
    {
        // Every dependency is required; a null argument fails at construction rather than on the
        // first refresh.
        _systemInfo = systemInfo ?? throw new ArgumentNullException(nameof(systemInfo));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _activityLog = activityLog ?? throw new ArgumentNullException(nameof(activityLog));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _recommendations = recommendations ?? throw new ArgumentNullException(nameof(recommendations));

        // The greeting is computed once at construction and is not updated by later refreshes.
        Greeting = GreetingFor(DateTime.Now);
        ComputerName = Environment.MachineName;
    }

    [ObservableProperty]
    private bool isBusy;

    private const int MinimumBusyMs = 450;

    [ObservableProperty]
    private string greeting = "Welcome back";

    [ObservableProperty]
    private string computerName = string.Empty;

    // System status. Each pairs a primary value with measured detail instead of a '-'
    // placeholder. Storage backs the merged Storage panel's segmented bar and labels; the
    // uptime and build detail render as a plain info-row list (System information).

    [ObservableProperty]
    private string osName = "—";

    [ObservableProperty]
    private string osDetail = string.Empty;

    [ObservableProperty]
    private string cpuName = "—";

    [ObservableProperty]
    private string cpuDetail = string.Empty;

    [ObservableProperty]
    private string ramName = "—";

    [ObservableProperty]
    private string ramDetail = string.Empty;

    [ObservableProperty]
    private string diskName = "—";

    [ObservableProperty]
    private string diskDetail = string.Empty;

    [ObservableProperty]
    private string storageTitle = "Storage";

    [ObservableProperty]
    private string storageUsedText = "—";

    [ObservableProperty]
    private string storageTotalText = string.Empty;

    [ObservableProperty]
    private double storageUsedPercent;

    [ObservableProperty]
    private string storageFreeText = string.Empty;

    // Measured, once a real check completes. The '-' above is only the state before the first
    // measurement - the cards are never simulated.

    [ObservableProperty]
    private HealthReport health = new()
    {
        Score = 0,
        Label = "Checking…",
        Headline = "Assessing this system…",
        StatusText = "Checking…"
    };

    // Windows Update — when Windows last looked for updates, reported by Windows itself.

    [ObservableProperty]
    private string windowsUpdateHeadline = "Checking…";

    [ObservableProperty]
    private string windowsUpdateDetail = string.Empty;

    // Quick actions — the four fixes people actually ask for ("broken apps" and "is my Wi-Fi
    // slow" are questions, not feature names). Each routes to the tool that answers it.

    public IReadOnlyList<QuickAction> QuickActions { get; } =
    [
        new("Broken Apps", "Fix app crashes"),
        new("Sluggish Windows", "Fix slowness"),
        new("Slow Internet", "Fix the network"),
        new("Temp Cleanup", "Free disk space"),
    ];

    // Needs attention — the next steps built by the recommendation service from the latest
    // measurement. Empty when there is nothing to action. Never fabricated.
    public ObservableCollection<Recommendation> Recommendations { get; } = [];

    [ObservableProperty]
    private int alertCount;

    [ObservableProperty]
    private bool hasAlerts;

    [ObservableProperty]
    private string alertSummary = string.Empty;

    // Resource Monitor tiles. Driven by the live counter sampler; until the first sample has
    // landed each reads '-' rather than a guessed value.

    [ObservableProperty]
    private string cpuPercentText = "—";

    [ObservableProperty]
    private string memoryPercentText = "—";

    [ObservableProperty]
    private string memoryDetailText = string.Empty;

    [ObservableProperty]
    private string diskPercentText = "—";

    [ObservableProperty]
    private string diskMeterDetailText = string.Empty;

    [ObservableProperty]
    private string networkText = "—";

    [ObservableProperty]
    private string networkDetailText = string.Empty;

    // Values for the live chart. Values are real counters; unavailable readings stay zero and
    // are labelled n/a.

    [ObservableProperty]
    private double cpuPercent;

    [ObservableProperty]
    private double memoryPercent;

    [ObservableProperty]
    private double diskPercent;

    // Recent activity. Populated from the activity log; stays empty until it has entries.
    public ObservableCollection<ActivityEntry> RecentActivity { get; } = [];

    [ObservableProperty]
    private bool hasActivity;

    [ObservableProperty]
    private bool isActivityEmpty = true;

    // Repair history summary.

    [ObservableProperty]
    private RepairHistory repairHistory = new();

    [ObservableProperty]
    private bool hasRepairHistory;

    [ObservableProperty]
    private bool isRepairHistoryEmpty = true;

    [ObservableProperty]
    private IReadOnlyList<DonutSlice> historySlices = [];

    [ObservableProperty]
    private string lastScanText = "Never";

    // System information rows (plain label: value list, no bar or gauge).
    public ObservableCollection<InfoRow> SystemInformation { get; } = [];

    /// <summary>Last successful refresh, in UTC. <see cref="DateTime.MinValue"/> before the first.</summary>
    public DateTime LastRefreshedUtc { get; private set; } = DateTime.MinValue;

    [ObservableProperty]
    private string lastRefreshedText = "Not measured yet";

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A second refresh while one is running is dropped rather than queued. IsBusy stays true
        // through the padding delay in finally, so re-entry is blocked for that whole time too.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        var started = Stopwatch.StartNew();
        try
        {
            // The activity read runs synchronously before the parallel reads start. If it throws,
            // the catch block reports the whole refresh as failed.
            LoadActivity();

            // The system, health and resource reads are started together and awaited in turn,
            // so the slower live sample does not hold up the rest.
            var infoTask = _systemInfo.GetSystemInfoAsync(CancellationToken.None);
            var healthTask = _health.GetHealthAsync(CancellationToken.None);
            var sampleTask = _resources.SampleAsync(CancellationToken.None);

            var info = await infoTask;
            ApplySystemInfo(info);
            ApplySystemInformationRows(info);
            Health = await healthTask;
            // This is a synchronous call made after health is awaited. A throw here also lands in
            // the catch block and replaces the health card.
            ApplyWindowsUpdate(_health.GetWindowsUpdateLastCheckedUtc());
            ApplyResources(await sampleTask);
            // This must follow ApplyResources: Build reads _lastSample, so running it earlier
            // would build the cards from the previous sample, or from null on the first refresh.
            LoadRecommendations();

            // This is set only on success. A failed refresh keeps the previous timestamp while the
            // text reports the failure.
            LastRefreshedUtc = DateTime.UtcNow;
            LastRefreshedText = $"Last measured {DateTime.Now:h:mm:ss tt}";
        }
        catch (Exception ex)
        {
            // A refresh must never leave the user stranded. Fail visibly, not silently.
            Health = new HealthReport
            {
                Score = 0,
                Label = "Unavailable",
                Headline = "Could not assess this system: " + ex.Message,
                StatusText = "Health check unavailable"
            };
            LastRefreshedText = "Measurement failed";
        }
        finally
        {
            // Keep the spinner up for a readable beat: a sub-frame busy state looked like
            // nothing happened.
            var held = MinimumBusyMs - (int)started.ElapsedMilliseconds;
            if (held > 0)
            {
                await Task.Delay(held);
            }

            IsBusy = false;
        }
    }

    /// <summary>
    /// Reruns only the counter sampler. Cheaper than a full <see cref="RefreshAsync"/> when the
    /// user just wants the resource numbers re-run.
    /// </summary>
    [RelayCommand]
    private async Task SampleResourcesAsync()
    {
        try
        {
            // This updates _lastSample and the tiles but does not rebuild Recommendations, so
            // "Needs attention" keeps reflecting the sample from the last full refresh. It also
            // ignores IsBusy.
            ApplyResources(await _resources.SampleAsync(CancellationToken.None));
        }
        catch
        {
            // A failed sample leaves the last readings in place.
        }
    }

    // Every action on this page navigates to a tool by its label, or hands a settings or web
    // URI to the shell.
    [RelayCommand]
    private static void GoTo(string? label)
    {
        // Null or blank labels are ignored rather than passed to navigation.
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        AppNavigation.GoTo(label);
    }

    [RelayCommand]
    private static void RunQuickAction(QuickAction? action)
    {
        if (action is not null)
        {
            AppNavigation.GoTo(action.Label);
        }
    }

    [RelayCommand]
    private static void RunRecommendation(Recommendation? card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.ActionTarget))
        {
            return;
        }

        // Shell URIs (e.g. Windows Update settings) are handed to the shell; anything else is
        // a page to navigate to.
        if (card.ActionTarget.Contains("://", StringComparison.Ordinal)
            || card.ActionTarget.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
        {
            TryShellExecute(card.ActionTarget);
            return;
        }

        AppNavigation.GoTo(card.ActionTarget);
    }

    [RelayCommand]
    private void OpenWindowsUpdate() => TryShellExecute("ms-settings:windowsupdate");

    /// <summary>Opens the repair log directory, creating it if needed. Does nothing when the log service exposes no directory.</summary>
    [RelayCommand]
    private void ViewLogs()
    {
        // Only the concrete ActivityLogService exposes LogDirectory. Any other IActivityLogService
        // gives null here, and the command then does nothing.
        var dir = (_activityLog as ActivityLogService)?.LogDirectory;
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        try
        {
            // CreateDirectory does nothing when the folder already exists. It runs first so that
            // opening an empty log folder does not fail on a missing path.
            Directory.CreateDirectory(dir);
            TryShellExecute(dir);
        }
        catch
        {
            // Opening logs is optional; the tile stays visible but a failed launch is not fatal.
        }
    }

    private void ApplyResources(ResourceSnapshot sample)
    {
        // The raw sample is stored even when some fields are unavailable, so the recommendation
        // service sees the same negative or flagged values.
        _lastSample = sample;

        // CPU and network differ from memory and disk here. A negative CPU reading without
        // CpuUnavailable, or a negative download rate without NetworkUnavailable, leaves the
        // previous tile values in place instead of showing n/a.
        if (sample.CpuPercent >= 0)
        {
            CpuPercent = sample.CpuPercent;
            CpuPercentText = $"{sample.CpuPercent:F0}%";
        }
        else if (sample.CpuUnavailable)
        {
            CpuPercent = 0d;
            CpuPercentText = "n/a";
        }

        if (sample.MemoryPercent >= 0)
        {
            MemoryPercent = sample.MemoryPercent;
            MemoryPercentText = $"{sample.MemoryPercent:F0}%";
            MemoryDetailText = $"{FormatSize(sample.MemoryUsedBytes)} of {FormatSize(sample.MemoryTotalBytes)}";
        }
        else
        {
            MemoryPercent = 0d;
            MemoryPercentText = "n/a";
            MemoryDetailText = "Memory counters unavailable";
        }

        if (sample.DiskPercent >= 0)
        {
            DiskPercent = sample.DiskPercent;
            DiskPercentText = $"{sample.DiskPercent:F0}%";
            // Free space is derived as total minus used, for the drive named by DiskLabel.
            DiskMeterDetailText = FormatSize(sample.DiskTotalBytes - sample.DiskUsedBytes) + " free on " + sample.DiskLabel;
        }
        else
        {
            DiskPercent = 0d;
            DiskPercentText = "n/a";
            DiskMeterDetailText = "Drive could not be read";
        }

        if (sample.NetworkUnavailable)
        {
            NetworkText = "n/a";
            NetworkDetailText = "No active adapter";
        }
        else if (sample.NetworkDownMbps >= 0)
        {
            NetworkText = FormatRate(sample.NetworkDownMbps);
            NetworkDetailText = FormatRate(sample.NetworkUpMbps) + " up";
        }
    }

    private void ApplySystemInfo(SystemInfoModel info)
    {
        OsName = string.IsNullOrWhiteSpace(info.OsName) ? "Windows" : info.OsName;
        OsDetail = info.OsBuild;

        CpuName = string.IsNullOrWhiteSpace(info.CpuName) ? "Processor" : info.CpuName;
        // A zero or unreported core count leaves the detail blank rather than showing "0 logical
        // processors".
        CpuDetail = info.CpuCores > 0 ? $"{info.CpuCores} logical processors" : string.Empty;

        RamName = $"{FormatSize(info.TotalRamBytes)} RAM";
        RamDetail = $"{FormatSize(info.AvailableRamBytes)} available";

        // The storage panel tracks the system drive, falling back to the first fixed drive so
        // the bar never disappears on a machine without C:\.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
        var drive = info.Drives.Find(d => d.Name.Equals(systemRoot, StringComparison.OrdinalIgnoreCase))
            ?? (info.Drives.Count > 0 ? info.Drives[0] : null);

        if (drive is null)
        {
            DiskName = "Storage";
            DiskDetail = "No fixed drive reported";

            StorageTitle = "Storage";
            StorageUsedText = "—";
            StorageTotalText = string.Empty;
            StorageUsedPercent = 0;
            StorageFreeText = string.Empty;
            return;
        }

        // "C:\" becomes "C:" for the titles and labels.
        var root = drive.Name.TrimEnd(Path.DirectorySeparatorChar);
        // Trim removes the trailing space left when DriveFormat is empty.
        DiskName = ($"{FormatSize(drive.TotalBytes)} {drive.DriveFormat}").Trim();
        DiskDetail = $"{FormatSize(drive.FreeBytes)} free on {root}";

        // The storage panel tracks the system drive and shows the used-against-total story.
        StorageTitle = $"Storage ({root})";
        StorageUsedText = FormatSize(drive.TotalBytes - drive.FreeBytes);
        StorageTotalText = $"used of {FormatSize(drive.TotalBytes)}";
        StorageUsedPercent = drive.UsagePercent;
        // For example, UsagePercent 72.4 gives "28% Free". A zero total shows nothing rather than
        // "100% Free" for a drive that reported no size.
        StorageFreeText = drive.TotalBytes > 0 ? $"{100 - drive.UsagePercent:F0}% Free" : string.Empty;
    }

    // System information — plain label: value rows. The device, edition, the exact Windows
    // build, the processor, memory, and how long the machine has been running.
    private void ApplySystemInformationRows(SystemInfoModel info)
    {
        // Rows are rebuilt from scratch on every refresh, so clearing first prevents duplicates.
        SystemInformation.Clear();
        SystemInformation.Add(new InfoRow("Device",
            string.IsNullOrWhiteSpace(info.ComputerName) ? Environment.MachineName : info.ComputerName));
        SystemInformation.Add(new InfoRow("Edition", string.IsNullOrWhiteSpace(info.OsName) ? "Windows" : info.OsName));
        SystemInformation.Add(new InfoRow("Build", string.IsNullOrWhiteSpace(info.OsBuild) ? "Not reported" : info.OsBuild));
        // Every value here is a distinct fact — the processor name and its thread count.
        SystemInformation.Add(new InfoRow("Processor",
            info.CpuCores > 0 ? $"{info.CpuName} ({info.CpuCores} threads)" : info.CpuName));
        SystemInformation.Add(new InfoRow("Memory", $"{FormatSize(info.TotalRamBytes)} installed"));
        SystemInformation.Add(new InfoRow("Uptime", FormatUptime(info.SystemUptime)));
    }

    // Windows Update status, stated from when Windows itself last looked for updates.
    // Deliberately makes no claim about "pending" updates.
    private void ApplyWindowsUpdate(DateTime? last)
    {
        // This unwraps the nullable; a null timestamp means Windows reported no last check.
        if (last is not { } utc)
        {
            WindowsUpdateHeadline = "Update status not reported";
            WindowsUpdateDetail = "Open Windows Update to check";
            return;
        }

        var local = utc.ToLocalTime();
        // Age is measured in UTC, and local time is used only for display. Exactly 7 days still
        // counts as recent.
        var age = DateTime.UtcNow - utc;

        WindowsUpdateHeadline = age.TotalDays <= 7 ? "Checked recently" : "Last check is out of date";
        // "Today" is decided by an age under 24 hours, not by calendar date.
        WindowsUpdateDetail = age.TotalDays < 1
            ? $"Last checked: Today, {local:h:mm tt}"
            : $"Last checked: {local:MMM d, h:mm tt}";
    }

    // "Needs attention" lists the recommendation service's cards for the latest sample;
    // warning and critical cards count as alerts.
    private void LoadRecommendations()
    {
        // Cleared first so that a refresh replaces the cards and the alert count starts from zero.
        Recommendations.Clear();
        var alerts = 0;

        foreach (var card in _recommendations.Build(_lastSample))
        {
            Recommendations.Add(card);
            // Cards of other severities are listed but do not count toward the alert total.
            if (card.Severity is RecommendationSeverity.Warning or RecommendationSeverity.Critical)
            {
                alerts++;
            }
        }

        AlertCount = alerts;
        HasAlerts = alerts > 0;
        // 0 alerts reads "0 need attention", and only exactly 1 uses the singular.
        AlertSummary = alerts == 1 ? "1 needs attention" : $"{alerts} need attention";
    }

    private void LoadActivity()
    {
        // The on-disk journal is the durable log. It is bounded and read once per refresh.
        RecentActivity.Clear();
        // At most six entries are shown, and the list is cleared first so each refresh replaces it
        // rather than appending.
        foreach (var entry in _activityLog.GetRecent(6))
        {
            RecentActivity.Add(entry);
        }

        HasActivity = RecentActivity.Count > 0;
        IsActivityEmpty = !HasActivity;

        var history = _activityLog.GetHistory();
        RepairHistory = history;
        HasRepairHistory = history.HasAny;
        IsRepairHistoryEmpty = !history.HasAny;

        LastScanText = RepairHistory.WhenText(history.LastActivityUtc);

        // Slices are built only when the history has entries, so an empty history draws no donut
        // at all.
        HistorySlices = history.HasAny
            ?
            [
                new DonutSlice { Value = history.Successful, Brush = PanePalette.Green.Solid },
                new DonutSlice { Value = history.Warnings, Brush = PanePalette.Amber.Solid },
                new DonutSlice { Value = history.Failed, Brush = PanePalette.Rose.Solid },
                new DonutSlice { Value = history.Canceled, Brush = PanePalette.Slate.Solid },
            ]
            : [];
    }

    private static string GreetingFor(DateTime now)
    {
        // No account system is wired up yet, so the greeting never carries a name.
        return now.Hour switch
        {
            >= 5 and < 12 => "Good morning",
            >= 12 and < 18 => "Good afternoon",
            _ => "Good evening",
        };
    }

    // Humanises uptime for the system-information list; "not reported" when Windows did not say.
    private static string FormatUptime(TimeSpan uptime)
    {
        // Zero or negative uptime is treated as not reported.
        if (uptime <= TimeSpan.Zero)
        {
            return "Not reported";
        }

        // For example, 2 days 3 hours 15 minutes gives "2d 3h 15m". Seconds are dropped, so uptime
        // under a minute reads "0m".
        return uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m"
            : uptime.TotalHours >= 1
                ? $"{uptime.Hours}h {uptime.Minutes}m"
                : $"{uptime.Minutes}m";
    }

    private static string FormatRate(double mbps)
    {
        if (mbps < 0)
        {
            return "—";
        }

        if (mbps < 1)
        {
            // For example, 0.45 Mbps gives "450 kbps". Below 100 one decimal is kept ("12.3
            // Mbps"); from 100 up the value is whole ("250 Mbps").
            return $"{mbps * 1000:F0} kbps";
        }

        return mbps < 100 ? $"{mbps:F1} Mbps" : $"{mbps:F0} Mbps";
    }

    private static string FormatSize(long bytes)
    {
        // These are binary units: 1 GB here is 2^30 bytes. For example, 536,870,912,000 bytes
        // gives "500 GB" and 1,536 bytes gives "1.5 KB". The "0.#" format drops a trailing ".0".
        const long Gb = 1_073_741_824;
        const long Mb = 1_048_576;
        // Zero and negative sizes both read "0 GB".
        return bytes <= 0
            ? "0 GB"
            : bytes >= Gb
                ? $"{bytes / (double)Gb:0.#} GB"
                : bytes >= Mb
                    ? $"{bytes / (double)Mb:0.#} MB"
                    : $"{bytes / 1024.0:0.#} KB";
    }

    /// <summary>
    /// Hands a URI or path to the shell. Fire-and-forget is fine for the opening page; the
    /// failure is swallowed because these are optional launch points.
    /// </summary>
    private static void TryShellExecute(string target)
    {
        try
        {
            // UseShellExecute must be true so URIs and folders open through their shell
            // associations instead of being started as executables.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch
        {
            // A missing or blocked target is not fatal here.
        }
    }
}
