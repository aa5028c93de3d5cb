using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Scans for and repairs startup problems.
/// </summary>
public interface IStartupRepairService
{
    /// <summary>
    /// Echoes output live while a scan or repair runs.
    /// </summary>
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    /// <summary>
    /// Read-only scan; its findings feed the remedies later passed to ApplyAsync.
    /// </summary>
    Task<StartupRepairReport> ScanAsync(CancellationToken cancellationToken);

    /// <summary>Applies the single, already-determined fix for one remedy.</summary>
    Task<OperationResult> ApplyAsync(StartupRemedy remedy, CancellationToken cancellationToken);
}
