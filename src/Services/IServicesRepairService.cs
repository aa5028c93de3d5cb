/*
 * Contract for repairing any chosen subset of four Windows services, each picked by its own flag,
 * with live output raised through OnOutput.
 */
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Repairs the selected core Windows services.
/// </summary>
public interface IServicesRepairService
{
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    Task<OperationResult> RepairServicesAsync(
        bool repairPrintSpooler,
        bool repairWindowsAudio,
        bool repairWindowsSearch,
        bool repairSysMain,
        CancellationToken cancellationToken);
}
