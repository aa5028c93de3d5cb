using System.IO;
using System.Runtime.Versioning;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Scores this PC out of 100 from five measured factors. A reading that fails scores nothing and
/// says so in its detail.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthService : IHealthService
{
    private const double Gb = 1_073_741_824;
    private readonly IActivityLogService _log;

    public HealthService(IActivityLogService log) => _log = log;

    public Task<HealthReport> GetHealthAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // The maximum points add up to 100.
        var factors = new List<HealthFactor>();
        foreach (var (name, max, read) in new (string, double, Func<(double, string)>)[]
        {
            ("Free disk space", 25, ReadDisk),
            ("Available memory", 15, ReadMemory),
            ("Windows Update", 20, ReadWindowsUpdate),
            ("Last restart", 15, ReadUptime),
            ("Recent repairs", 25, ReadRepairs),
        })
        {
            cancellationToken.ThrowIfCancellationRequested();
            var factor = new HealthFactor { Name = name, MaxPoints = max };
            try
            {
                (factor.Points, factor.Detail) = read();
            }
            catch
            {
                factor.Detail = name + " could not be read.";
            }
            factors.Add(factor);
        }

        var score = (int)Math.Round(factors.Sum(f => f.Points));
        var issues = factors.Where(f => !f.IsOk).Select(f => f.Name).ToList();
        return new HealthReport
        {
            Score = score,
            Label = score >= 90 ? "Excellent" : score >= 75 ? "Good" : score >= 50 ? "Fair" : "Needs attention",
            Headline = issues.Count == 0
                ? "Everything measured on this PC looks healthy."
                : "Needs attention: " + string.Join(", ", issues) + ".",
            StatusText = issues.Count switch
            {
                0 => "System healthy",
                1 => "1 item needs attention",
                var n => $"{n} items need attention",
            },
            Factors = factors,
        };
    }, cancellationToken);

    /// <summary>
    /// When Windows Update last searched successfully, from the Windows Update Agent
    /// (Microsoft.Update.AutoUpdate, Results.LastSearchSuccessDate, in UTC).
    /// </summary>
    public DateTime? GetWindowsUpdateLastCheckedUtc()
    {
        try
        {
            dynamic autoUpdate = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate", true)!)!;
            DateTime last = autoUpdate.Results.LastSearchSuccessDate;
            return DateTime.SpecifyKind(last, DateTimeKind.Utc);
        }
        catch
        {
            return null; // no Windows Update Agent, or no access
        }
    }

    private static (double, string) ReadDisk()
    {
        var drive = ResourceMonitor.SystemDrive();
        var freePercent = 100.0 * drive.TotalFreeSpace / drive.TotalSize;
        var points = freePercent >= 20 ? 25 : freePercent >= 10 ? 15 : freePercent >= 5 ? 5 : 0;
        return (points, $"{drive.TotalFreeSpace / Gb:0.#} GB free of {drive.TotalSize / Gb:0.#} GB on "
                        + drive.Name.TrimEnd(Path.DirectorySeparatorChar) + ".");
    }

    private static (double, string) ReadMemory()
    {
        if (!ResourceMonitor.TryReadMemory(out var total, out var available))
            return (0, "Available memory could not be read.");
        var freePercent = 100.0 * available / total;
        return (freePercent >= 20 ? 15 : freePercent >= 10 ? 8 : 0,
                $"{available / Gb:0.#} GB of {total / Gb:0.#} GB available.");
    }

    private (double, string) ReadWindowsUpdate()
    {
        if (GetWindowsUpdateLastCheckedUtc() is not { } last)
            return (0, "Windows did not report when it last checked for updates.");
        var age = DateTime.UtcNow - last;
        return (age.TotalDays <= 7 ? 20 : age.TotalDays <= 30 ? 10 : 0, "Last checked for updates " + Ago(age) + ".");
    }

    private static (double, string) ReadUptime()
    {
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        return (uptime.TotalDays <= 7 ? 15 : uptime.TotalDays <= 30 ? 8 : 0, "Last restarted " + Ago(uptime) + ".");
    }

    private (double, string) ReadRepairs()
    {
        var recent = _log.GetRecent(20);
        var failed = recent.Count(e => e.Outcome == ActivityOutcome.Failed);
        // Each failure costs 8 points, so a single one already falls short.
        return (Math.Max(0, 25 - 8 * failed), recent.Count == 0
            ? "No repairs have been run yet."
            : $"{failed} of the last {recent.Count} repairs failed.");
    }

    private static string Ago(TimeSpan age) => (int)age.TotalDays switch
    {
        < 1 => "less than a day ago",
        1 => "1 day ago",
        var d => $"{d} days ago",
    };
}
