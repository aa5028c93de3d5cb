using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Read-only diagnosis of the boot configuration, and the one repair that recreates it.
/// </summary>
public interface IBootRepairService
{
    /// <summary>Echoes each tool's output live.</summary>
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    /// <summary>The check names, in the order ScanAsync reports them.</summary>
    IReadOnlyList<string> CheckNames { get; }

    /// <summary>Changes nothing; each check is reported through progress as it ends.</summary>
    Task<BootConfigReport> ScanAsync(IProgress<OperationStep> progress, CancellationToken cancellationToken);

    /// <summary>Recreates the startup settings with bcdboot; refused while encryption may be on.</summary>
    Task<OperationResult> RebuildBcdAsync(CancellationToken cancellationToken);
}
