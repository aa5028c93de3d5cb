/*
 * Lists installed third-party drivers with a count per status, and exports them to a new
 * timestamped folder on the desktop, both through IDriverService. Text the service raises through
 * OnOutput is appended to OutputText on the UI thread, so it shares one output pane with the
 * messages each command writes itself. The two commands share the _cts field and IsBusy, and
 * CanRun disables both while either runs. Their finally blocks clear IsBusy and re-query both
 * commands whatever the outcome.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

public partial class DriverViewModel : ObservableObject
{
    private const string PaneTitle = "Drivers";
    private readonly IDriverService _driverService;
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private ObservableCollection<DriverInfoModel> drivers = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadDriversCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportDriversCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string outputText = string.Empty;

    [ObservableProperty]
    private int totalDrivers;

    [ObservableProperty]
    private int unsignedCount;

    [ObservableProperty]
    private int outdatedCount;

    [ObservableProperty]
    private int okCount;

    public DriverViewModel(IDriverService driverService)
    {
        _driverService = driverService;
        // Dispatcher.Invoke runs each append on the UI thread and waits for it, because the event
        // may be raised from a worker thread while bound properties must change on the UI thread.
        _driverService.OnOutput += (_, e) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                OutputText += e.Line + Environment.NewLine;
            });
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task LoadDriversAsync()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        OutputText = "Scanning installed drivers...\n";
        Drivers.Clear();

        try
        {
            var driversList = await _driverService.GetInstalledDriversAsync(_cts.Token);
            // A new collection is assigned instead of refilling the cleared one, so the Drivers
            // property itself raises a change and bindings pick up the whole list at once.
            Drivers = new ObservableCollection<DriverInfoModel>(driversList);

            TotalDrivers = driversList.Count;
            // Each count matches one exact status, so the three figures add up to TotalDrivers
            // only when every driver has one of those three statuses.
            UnsignedCount = driversList.Count(d => d.Status == DriverStatus.Unsigned);
            OutdatedCount = driversList.Count(d => d.Status == DriverStatus.Outdated);
            OkCount = driversList.Count(d => d.Status == DriverStatus.OK);

            OutputText += $"\nScan complete. Found {TotalDrivers} third-party drivers.\n";
            OutputText += $"  OK: {OkCount}  |  Unsigned: {UnsignedCount}  |  Outdated: {OutdatedCount}\n";

            ActivityLog.Record(PaneTitle,
                $"{TotalDrivers} third-party drivers inventoried", ActivityOutcome.Success);
        }
        catch (OperationCanceledException)
        {
            OutputText += "\nScan canceled.\n";
        }
        catch (Exception ex)
        {
            OutputText += "\nError: " + ex.Message + "\n";
        }
        finally
        {
            IsBusy = false;
            LoadDriversCommand.NotifyCanExecuteChanged();
            ExportDriversCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ExportDriversAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Select Export Folder",
            FileName = "Select Folder",
            Filter = "Folder|no_files",
            CheckFileExists = false,
            CheckPathExists = true
        };

        // The folder name ends in the local time as year, month and day, an underscore, then
        // hours, minutes and seconds, so exports started in different seconds get different
        // folders.
        string exportPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "DriverBackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        // Created before the service runs so it has a target folder; a folder that already exists
        // is left as it is.
        Directory.CreateDirectory(exportPath);

        _cts = new CancellationTokenSource();
        IsBusy = true;
        OutputText = string.Empty;

        try
        {
            var result = await _driverService.ExportDriversAsync(exportPath, _cts.Token);
            OutputText += "\n" + result.Message + "\n";
            ActivityLog.Record(PaneTitle, "Drivers exported to " + exportPath,
                $"Driver export failed (exit {result.ExitCode})", result);
        }
        catch (OperationCanceledException)
        {
            OutputText += "\nExport canceled.\n";
        }
        catch (Exception ex)
        {
            OutputText += "\nExport error: " + ex.Message + "\n";
        }
        finally
        {
            IsBusy = false;
            LoadDriversCommand.NotifyCanExecuteChanged();
            ExportDriversCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanRun() => !IsBusy;
}
