using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Rebuilds the icon and thumbnail caches as ordered, individually-reported steps.
/// </summary>
public interface ICacheRebuildService
{
    /// <summary>The fixed step labels, in execution order.</summary>
    IReadOnlyList<string> StepNames { get; }

    Task<OperationOutcome> RebuildCacheAsync(IProgress<OperationStep> progress, CancellationToken cancellationToken);
}
