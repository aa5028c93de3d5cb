using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// File system check, bad-sector scan and check-at-restart of a drive.
/// </summary>
public interface IChkdskService
{
    event EventHandler<CommandOutputEventArgs> OnOutput;

    Task<OperationResult> RunChkdskNowAsync(string drive, CancellationToken cancellationToken);

    Task<OperationResult> RunBadSectorScanAsync(string drive, CancellationToken cancellationToken);

    Task<OperationResult> ScheduleChkdskOnRebootAsync(string drive);
}
