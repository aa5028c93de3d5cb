using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// One-shot, read-only machine spec snapshot.
/// </summary>
public interface ISystemInfoService
{
    /// <summary>
    /// Gathers the spec snapshot once per call; it does not stay live.
    /// </summary>
    Task<SystemInfoModel> GetSystemInfoAsync(CancellationToken cancellationToken);
}
