using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// System file scan + repair.
/// </summary>
public interface ISfcService
{
    /// <summary>
    /// Echoes scan output live while the scan runs.
    /// </summary>
    event EventHandler<CommandOutputEventArgs>? OnOutput;
    /// <summary>
    /// Progress is optional; passing null still runs the scan.
    /// </summary>
    Task<OperationResult> RunScannowAsync(CancellationToken cancellationToken, IProgress<string>? progress = null);
}
