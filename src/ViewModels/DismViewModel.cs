/*
 * Runs two long repair operations through the DISM service, a health check and a health restore,
 * and streams their progress into one text pane. Each command creates a fresh cancellation source
 * in the shared _cts field and marks the view model busy. It then builds a RepairConsole whose
 * rendered text replaces OutputText on start, on every progress line and at the end, and records
 * the outcome in ActivityLog. CancelOperation cancels whichever source the most recent run stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

public partial class DismViewModel : ObservableObject
{
    private const string PaneTitle = "Sluggish Windows";
    private readonly DismService _dismService;
    /// <summary>
    /// Replaced at the start of each run, so cancel targets the latest run; it stays null until the
    /// first run starts, which the null-conditional call in CancelOperation allows for.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private string outputText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    public DismViewModel(DismService dismService)
    {
        _dismService = dismService;
    }

    [RelayCommand]
    private async Task RunCheckHealthAsync()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        RunCheckHealthCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();

        var console = new RepairConsole(
            PaneTitle,
            "Analyzing Windows system components...",
            "Scanning");
        OutputText = console.Start();

        // Progress<T> captures the synchronization context current when it is built, so lines the
        // service reports are posted back to that context before the console re-renders and
        // OutputText changes.
        var progress = new Progress<string>(line => OutputText = console.Push(line));

        try
        {
            var result = await _dismService.RunCheckHealthAsync(_cts.Token, progress);
            OutputText = console.Finish(result.Success, result.ExitCode);
            ActivityLog.Record(PaneTitle, "Windows component store scanned",
                $"Component store scan failed (exit {result.ExitCode})", result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught ahead of the general handler so a canceled run is rendered
            // and logged as canceled rather than as a failure.
            OutputText = console.Canceled();
            ActivityLog.Canceled(PaneTitle, "Component store scan canceled");
        }
        catch (Exception ex)
        {
            // The error line is pushed into the console first so the text returned by Finish
            // includes it; -1 is passed because no result, and so no exit code, came back from the
            // service.
            console.Push("[ERR] " + ex.Message);
            OutputText = console.Finish(false, -1);
            ActivityLog.Record(PaneTitle, "Component store scan failed: " + ex.Message, ActivityOutcome.Failed);
        }

        // Runs after a completed, a canceled and a failed scan, so the commands re-query their
        // state in every case.
        IsBusy = false;
        RunCheckHealthCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task RunRestoreHealthAsync()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        RunRestoreHealthCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();

        var console = new RepairConsole(
            PaneTitle,
            "Rebuilding damaged system components...",
            "Repairing");
        OutputText = console.Start();

        var progress = new Progress<string>(line => OutputText = console.Push(line));

        try
        {
            var result = await _dismService.RunRestoreHealthAsync(_cts.Token, progress);
            OutputText = console.Finish(result.Success, result.ExitCode);
            ActivityLog.Record(PaneTitle, "Windows image health restored",
                $"Image restore failed (exit {result.ExitCode})", result);
        }
        catch (OperationCanceledException)
        {
            OutputText = console.Canceled();
            ActivityLog.Canceled(PaneTitle, "Image restore canceled");
        }
        catch (Exception ex)
        {
            console.Push("[ERR] " + ex.Message);
            OutputText = console.Finish(false, -1);
            ActivityLog.Record(PaneTitle, "Image restore failed: " + ex.Message, ActivityOutcome.Failed);
        }

        IsBusy = false;
        RunRestoreHealthCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CancelOperation()
    {
        _cts?.Cancel();
    }
}
