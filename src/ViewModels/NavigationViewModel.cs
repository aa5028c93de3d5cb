using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.Views;

namespace WinRepairSuite.ViewModels;

[SupportedOSPlatform("windows")]
public partial class NavigationViewModel : ObservableObject
{
    public string VersionText { get; }

    // The full, unfiltered tool list — the source of truth the sidebar is searched against.
    // NavigationItems below is what's actually rendered; the search filter rebuilds it from this.
    private readonly List<NavigationItem> _allItems;

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    [ObservableProperty]
    private UserControl currentView = null!;

    [ObservableProperty]
    private int selectedIndex;

    [ObservableProperty]
    private string currentPageTitle = "Dashboard";

    // Toggleable: the headline (and its rule) show for list/status pages, but hide on the
    // Dashboard so the page opens straight into its own hero. See NavigationItem.ShowPageTitle.
    [ObservableProperty]
    private bool showPageTitle;

    // ----- Sidebar status card -----
    [ObservableProperty]
    private string statusText = "Checking system…";

    [ObservableProperty]
    private bool statusIsHealthy = true;

    // Drives the amber alert chip; counted from the High/Critical recommendations.
    // 0 means the banner shows "System Healthy" instead.
    [ObservableProperty]
    private int alertCount;

    [ObservableProperty]
    private bool hasAlerts;

    [ObservableProperty]
    private string alertTooltip = "No issues detected";

    // ----- Admin elevation banner -----
    // Shown only when the app started non-elevated; offers a one-click restart as administrator.
    [ObservableProperty]
    private bool showAdminNotice;

    [RelayCommand]
    private void DismissAdminNotice()
    {
        ShowAdminNotice = false;
    }

    [RelayCommand]
    private static void RestartAsAdmin()
    {
        PermissionHelper.RestartAsAdministrator();
    }

    // ----- Sidebar search -----
    [ObservableProperty]
    private string searchText = string.Empty;

    // Explains an empty result inside the sidebar itself.
    [ObservableProperty]
    private bool hasNoSearchResults;

    public NavigationViewModel()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText = version is null ? string.Empty : $"v{version.Major}.{version.Minor}.{version.Build}";

        // Grouped to mirror how an IT pro works it: quick views up top, then the two primary
        // jobs — fixing Windows itself and maintaining the machine — with device/diagnostic
        // tools in their own group rather than squatting between those jobs.
        _allItems =
        [
            // ─── Getting oriented ───
            Header("OVERVIEW"),
            Item("Dashboard", "Overview & quick actions",
                () => new DashboardView(), showPageTitle: false,
                keywords: "home overview summary status"),

            // ─── Windows repair ───
            Header("WINDOWS REPAIR"),
            Item("Broken Apps", "Crashes, errors, glitches",
                () => new SfcView(),
                keywords: "crash corrupt damaged files integrity scan repair errors"),
            Item("Sluggish Windows", "Slow, unstable, updates fail",
                () => new DismView(),
                keywords: "slow unstable component store image update fails deep repair"),
            Item("Boot Repair", "Startup configuration",
                () => new BootRepairView(),
                keywords: "boot startup configuration bcd firmware uefi"),
            Item("Startup Repair", "Windows won't start",
                () => new StartupRepairView(),
                keywords: "wont start recovery winre boot mbr bootloader blue screen"),
            Item("Services Repair", "Reset core services",
                () => new ServicesRepairView(),
                keywords: "service print spooler audio search superfetch"),

            // ─── Maintenance — keeping the machine healthy over time. ───
            Header("SYSTEM TOOLS"),
            Item("Check Disk", "Scan drives for errors",
                () => new ChkdskView(),
                keywords: "disk drive errors bad sectors filesystem ntfs scan"),
            Item("Memory Test", "Windows memory check",
                () => new MemoryDiagView(),
                keywords: "ram memory diagnostic hardware"),
            Item("Drivers", "Inventory & backup",
                () => new DriverView(),
                keywords: "driver device hardware backup export unsigned"),
            Item("Secure Delete", "Irreversible wipe",
                () => new SecureDeleteView(),
                keywords: "wipe erase shred destroy permanently delete privacy"),

            Header("NETWORK & MAINTENANCE"),
            Item("Slow Internet", "Slow, dropping or offline",
                () => new NetworkResetView(),
                keywords: "network wifi ethernet dns winsock ip connection offline dropping"),
            Item("Firewall Reset", "Restore default rules",
                () => new FirewallResetView(),
                keywords: "firewall rules ports blocked security"),
            Item("Temp Cleanup", "Free up space",
                () => new TempCleanView(),
                keywords: "temp temporary junk disk space free recycle bin clean"),
            Item("Cache Rebuild", "Icon & thumbnail cache",
                () => new CacheRebuildView(),
                keywords: "icon thumbnail cache explorer refresh"),

            // ─── Reference & help — read-only lookups and documentation. ───
            Header("ABOUT THIS PC"),
            Item("System Info", "Hardware & OS details",
                () => new SystemInfoView(),
                keywords: "hardware specs cpu ram disk os version"),
            Item("Read Me", "Guide & safety notes",
                () => new ReadmeView(),
                keywords: "help guide docs manual instructions safety"),
            Item("About", "Version & support",
                () => new About(),
                keywords: "version license support contact"),
        ];
        NavigationItems = new ObservableCollection<NavigationItem>(_allItems);

        // Lets views deep-link to a sibling tool by label without view code holding a
        // reference to this view model (see AppNavigation).
        AppNavigation.RequestNavigate = NavigateToLabel;

        // The first real tool in the list (currently Dashboard) is the start page. Headers are
        // skipped.
        Navigate(_allItems.FirstOrDefault(i => i is { IsHeader: false, IsSeparator: false }));

        ShowAdminNotice = !App.IsRunningElevated;

        // Discarded deliberately so the constructor doesn't wait on the health check. Failures in
        // the check and the recommendations are caught inside and shown as "System status
        // unavailable".
        _ = LoadStatusAsync();
    }

    [RelayCommand]
    private void Navigate(NavigationItem? item)
    {
        // Headers and separators have no page. Null is allowed so the constructor can pass the
        // result of FirstOrDefault unchecked.
        if (item is null || item.IsSeparator || item.IsHeader || item.CreateView is null)
        {
            return;
        }

        CurrentView = item.GetOrCreateView();
        CurrentPageTitle = item.Label;
        ShowPageTitle = item.ShowPageTitle;
        // This is the index within the rendered (possibly filtered) list, not within _allItems.
        SelectedIndex = NavigationItems.IndexOf(item);

        foreach (var nav in _allItems)
        {
            nav.IsSelected = nav == item;
        }
    }

    /// <summary>
    /// Searches only the rows currently shown, so while a search filter hides the target, a deep
    /// link or Open call does nothing. The comparison ignores case, and the first match wins.
    /// </summary>
    private void NavigateToLabel(string label)
    {
        var target = NavigationItems.FirstOrDefault(
            n => n is { IsSeparator: false, IsHeader: false } &&
                 n.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            Navigate(target);
        }
    }

    private async Task LoadStatusAsync()
    {
        var alerts = 0;
        var tooltip = "No issues detected";
        string text;
        bool healthy;
        try
        {
            var log = ActivityLogService.Instance;
            var health = new HealthService(log);
            var report = await health.GetHealthAsync();
            text = report.StatusText;
            healthy = report.IsHealthy;

            // Compute the alert chip off the UI thread, then publish everything together.
            var recs = await Task.Run(() => new RecommendationService(health, log).Build());
            foreach (var rec in recs)
            {
                if (rec.Severity is RecommendationSeverity.High or RecommendationSeverity.Critical)
                {
                    alerts++;
                }
            }

            if (alerts > 0)
            {
                // Singular wording for exactly one item. For example, 3 gives "3 items need
                // attention — open the dashboard".
                tooltip = alerts == 1
                    ? "1 item needs attention — open the dashboard"
                    : $"{alerts} items need attention — open the dashboard";
            }
        }
        catch
        {
            text = "System status unavailable";
            healthy = false;
        }

        // After the awaits this may be running off the UI thread, so bound properties are set
        // through the dispatcher. With no Application, as outside the app, the values are
        // published directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so all five values are published together before this method
            // returns.
            dispatcher.Invoke(() => Publish(text, healthy, alerts, tooltip));
        }
        else
        {
            Publish(text, healthy, alerts, tooltip);
        }
    }

    /// <summary>
    /// Every status property is set in one place, so the card never shows a new count next to an
    /// old tooltip. HasAlerts is always derived from alerts.
    /// </summary>
    private void Publish(string text, bool healthy, int alerts, string tooltip)
    {
        StatusText = text;
        StatusIsHealthy = healthy;
        AlertCount = alerts;
        HasAlerts = alerts > 0;
        AlertTooltip = tooltip;
    }

    /// <summary>
    /// Plain substring match across label, subtitle and keywords, so a short query hits word
    /// fragments. For example, "up" matches "Free up space", "backup" and "startup".
    /// </summary>
    private static bool Matches(NavigationItem item, string query) =>
        item.Label.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        item.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        item.Keywords.Contains(query, StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    // Hook for views that want to send the operator onward to another tool by its label.
    [RelayCommand]
    private void Open(string? label)
    {
        if (!string.IsNullOrWhiteSpace(label))
        {
            NavigateToLabel(label);
        }
    }

    private static NavigationItem Item(string label, string subtitle, Func<UserControl> createView, bool showPageTitle = true, string keywords = "")
    {
        // The accent colours and glyph are looked up by label, and deep links also target the
        // label. Renaming a label therefore affects all three.
        var accent = PanePalette.ForPane(label);
        return new NavigationItem
        {
            Icon = PaneGlyphs.ForPane(label),
            Label = label,
            Subtitle = subtitle,
            Keywords = keywords,
            TileBackground = accent.Fill,
            TileBorder = accent.Border,
            TileForeground = accent.Icon,
            CreateView = createView,
            ShowPageTitle = showPageTitle,
        };
    }

    /// <summary>
    /// Headers carry no CreateView, so Navigate ignores them.
    /// </summary>
    private static NavigationItem Header(string title) => new()
    {
        IsHeader = true,
        Label = title,   // reused as the section title text
        Icon = string.Empty,
    };

    private static NavigationItem Separator() => new()
    {
        // Unused now that grouping uses IsHeader.
        IsSeparator = true,
        Label = string.Empty,
        Icon = string.Empty,
    };

    partial void OnSearchTextChanged(string value)
    {
        // Padding-only input counts as empty and restores the full list.
        var query = (value ?? string.Empty).Trim();

        // Rebuilt from scratch on every keystroke, so the row order always follows _allItems.
        NavigationItems.Clear();
        if (query.Length == 0)
        {
            // Restores the full list and clears the no-match state.
            foreach (var item in _allItems)
            {
                NavigationItems.Add(item);
            }

            HasNoSearchResults = false;
            return;
        }

        // _allItems is pure data (generated once), so hide the non-matching rows by only
        // adding matches here — the full list is restored wholesale when the filter clears.
        // Section headers stay attached to their own matching tools rather than appearing
        // alone or only when their whole section matches.
        var matches = new List<NavigationItem>();
        var currentHeaderHasMatch = false;
        // Headers precede their tools in _allItems, so walking backwards means a section's matches
        // are already known when its header is reached. A header is kept only if at least one tool
        // below it matched, and the flag resets so the next section starts clean.
        for (var i = _allItems.Count - 1; i >= 0; i--)
        {
            var item = _allItems[i];
            if (item.IsHeader)
            {
                if (currentHeaderHasMatch)
                {
                    matches.Add(item);
                }
                currentHeaderHasMatch = false;
            }
            else if (!item.IsSeparator && Matches(item, query))
            {
                matches.Add(item);
                currentHeaderHasMatch = true;
            }
        }
        // Undo the backward walk so headers sit above their tools again. For "cache", the walk
        // yields Cache Rebuild and then NETWORK & MAINTENANCE, which reverses to the header
        // followed by the tool.
        matches.Reverse();

        foreach (var item in matches)
        {
            NavigationItems.Add(item);
        }

        HasNoSearchResults = matches.Count == 0;
    }
}
