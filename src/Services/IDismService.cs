using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// DISM image-health scan and repair.
/// </summary>
public interface IDismService
{
    event EventHandler<CommandOutputEventArgs> OnOutput;

    Task<OperationResult> RunCheckHealthAsync(CancellationToken cancellationToken, IProgress<string>? progress = null);

    Task<OperationResult> RunRestoreHealthAsync(CancellationToken cancellationToken, IProgress<string>? progress = null);
}
