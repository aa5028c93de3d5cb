using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Gathers the read-only "Is my PC in good shape?" snapshot.
/// </summary>
public interface IHealthService
{
    /// <summary>
    /// Asynchronous because the full snapshot can take time; cancelling the token should abandon
    /// the gathering.
    /// </summary>
    Task<HealthReport> GetHealthAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Cheap, synchronous read of when Windows Update last checked for
    /// updates. Exposed separately so the UI can backfill this one column
    /// immediately.
    /// </summary>
    DateTime? GetWindowsUpdateLastCheckedUtc();
}
