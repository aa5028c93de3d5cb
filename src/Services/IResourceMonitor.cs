using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Read-only live system resource metrics for the resource monitor.
/// </summary>
public interface IResourceMonitor
{
    /// <summary>
    /// Returns one point-in-time sample; callers poll repeatedly for live values.
    /// </summary>
    Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken);
}
