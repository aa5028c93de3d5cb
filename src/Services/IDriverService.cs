using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Inventory and export of the installed third-party drivers.
/// </summary>
public interface IDriverService
{
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    Task<List<DriverInfoModel>> GetInstalledDriversAsync(CancellationToken cancellationToken);

    Task<OperationResult> ExportDriversAsync(string destinationPath, CancellationToken cancellationToken);
}
