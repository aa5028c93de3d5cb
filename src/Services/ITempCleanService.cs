using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Cleanup of the three user-chosen locations: user temp, Windows temp and
/// the Recycle Bin.
/// </summary>
public interface ITempCleanService
{
    /// <summary>
    /// Echoes cleanup output live while it runs.
    /// </summary>
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    /// <summary>
    /// Each flag selects one location to clean; progress reports each step as it finishes.
    /// </summary>
    Task<OperationOutcome> RunTempCleanupAsync(
        bool cleanUserTemp,
        bool cleanWindowsTemp,
        bool cleanRecycleBin,
        IProgress<OperationStep> progress,
        CancellationToken cancellationToken);
}
