using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Schedules / cancels / queries Windows Memory Diagnostic.
/// </summary>
public interface IMemoryDiagService
{
    /// <summary>
    /// Whether a scheduled Windows Memory Diagnostic run is currently
    /// pending.
    /// </summary>
    Task<bool?> IsScheduledAsync(CancellationToken cancellationToken);

    /// <summary>Schedule a full memory scan to run at next boot.</summary>
    Task<OperationOutcome> ScheduleAsync(CancellationToken cancellationToken);

    /// <summary>Cancel a scheduled Memory Diagnostic run at next boot.</summary>
    Task<OperationOutcome> CancelAsync(CancellationToken cancellationToken);
}
