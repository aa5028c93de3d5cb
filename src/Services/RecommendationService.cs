using System.Runtime.Versioning;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Builds the "Needs attention" cards. A card appears only for a problem that was measured; a
/// reading that is missing or unknown produces no card.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RecommendationService
{
    private readonly IHealthService _health;
    private readonly IActivityLogService _log;
    private readonly SecurityCenterService _securityCenter;

    public RecommendationService(IHealthService health, IActivityLogService log, SecurityCenterService? securityCenter = null)
    {
        _health = health;
        _log = log;
        _securityCenter = securityCenter ?? new SecurityCenterService();
    }

    /// <summary>
    /// The cards for the current state; the memory, CPU and network ones only when a sample is
    /// given. Without one, the system drive is read here, so the disk card still shows.
    /// </summary>
    public IReadOnlyList<Recommendation> Build(ResourceSnapshot? sample = null)
    {
        if (sample is null)
            ResourceMonitor.SampleDisk(sample = new ResourceSnapshot());

        var cards = new List<Recommendation>();
        void Add(RecommendationSeverity severity, string title, string detail, string label = "", string target = "")
            => cards.Add(new Recommendation { Severity = severity, Title = title, Detail = detail, ActionLabel = label, ActionTarget = target });

        if (sample.DiskPercent >= 90)
            Add(sample.DiskPercent >= 97 ? RecommendationSeverity.Critical : RecommendationSeverity.High,
                $"{sample.DiskLabel} is nearly full",
                $"{sample.DiskPercent:F0}% of the system drive is in use. Windows slows down and updates fail when it runs out of space.",
                "Free up space", "Temp Cleanup");
        // No tool here lowers the load, so these cards carry no action.
        if (sample.MemoryPercent >= 90)
            Add(RecommendationSeverity.Warning, "Memory is under heavy load",
                $"{sample.MemoryPercent:F0}% of memory is in use. Closing programs you are not using frees it.");
        if (sample.CpuPercent >= 90)
            Add(RecommendationSeverity.Warning, "The processor is under heavy load",
                $"The processor was {sample.CpuPercent:F0}% busy. Task Manager shows which program is using it.");
        if (sample.NetworkUnavailable)
            Add(RecommendationSeverity.Warning, "No network connection",
                "No network adapter is connected. Resetting the network can bring the connection back.",
                "Fix the network", "Slow Internet");

        if (_health.GetWindowsUpdateLastCheckedUtc() is { } checkedUtc && DateTime.UtcNow - checkedUtc > TimeSpan.FromDays(7))
            Add(RecommendationSeverity.Warning, "Windows Update has not checked recently",
                $"Windows last checked for updates {(int)(DateTime.UtcNow - checkedUtc).TotalDays} days ago.",
                "Open Windows Update", "ms-settings:windowsupdate");

        var antivirus = _securityCenter.GetAntivirusState();
        if (antivirus is ProtectionState.Poor or ProtectionState.Snoozed or ProtectionState.NotMonitored)
            Add(antivirus == ProtectionState.Poor ? RecommendationSeverity.Critical : RecommendationSeverity.High,
                antivirus switch
                {
                    ProtectionState.Poor => "Antivirus protection is at risk",
                    ProtectionState.Snoozed => "Antivirus protection is snoozed",
                    _ => "Antivirus is not monitored",
                },
                "Windows Security reports that this PC may not be protected against malware.",
                "Open Windows Security", "windowsdefender://threat");

        if (_securityCenter.GetFirewallState() == ProtectionState.Poor)
            Add(RecommendationSeverity.High, "The firewall is at risk",
                "Windows Security reports the firewall as at risk. Resetting it restores the default rules.",
                "Reset firewall", "Firewall Reset");

        // The log is newest first, so the first integrity scan found is the latest.
        var scan = _log.GetRecent(500).FirstOrDefault(e => e.IsIntegrityScan);
        if (scan is not null && scan.Outcome != ActivityOutcome.Success)
            Add(scan.Outcome == ActivityOutcome.Failed ? RecommendationSeverity.High : RecommendationSeverity.Warning,
                $"The last {scan.Operation} scan did not succeed",
                $"{scan.OutcomeText} ({scan.WhenText}): {scan.Detail}",
                "Run it again", scan.Operation);

        return cards;
    }
}
