using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Windows network recovery workflow, run as ordered, individually-reported steps.
/// </summary>
public interface INetworkResetService
{
    /// <summary>The fixed step labels, in execution order, for UI pre-population.</summary>
    IReadOnlyList<string> StepNames { get; }

    /// <summary>
    /// Runs the fix. Reports per-step progress via <paramref name="progress"/>
    /// as each one finishes.
    /// </summary>
    Task<OperationOutcome> RunFixAsync(
        IProgress<OperationStep> progress,
        CancellationToken cancellationToken);
}
