/*
 * Drives one System File Checker scan from the UI. The run command creates a cancellation source
 * and a RepairConsole, then streams each service output line into OutputText on the UI thread. A
 * 400 ms heartbeat shows elapsed seconds until the scan finishes or is canceled. IsBusy and
 * CanCancel gate the two commands, and the run command calls NotifyCanExecuteChanged after each
 * change to them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

/// <summary>
/// Runs the System File Checker (<c>sfc /scannow</c>) and shows its output.
/// </summary>
public partial class SfcViewModel : ObservableObject
{
    private const string PaneTitle = "Broken Apps";

    private readonly ISfcService _sfcService;
    private CancellationTokenSource? _cts;
    private RepairConsole? _console;
    private DispatcherTimer? _heartbeat;
    private readonly Stopwatch _elapsed = new();

    public SfcViewModel(ISfcService sfcService)
    {
        _sfcService = sfcService;
        _sfcService.OnOutput += SfcService_OnOutput;
    }

    private void SfcService_OnOutput(object? sender, CommandOutputEventArgs e)
    {
        // Reads the field once so the null check and the Push use the same console; lines arriving
        // before any run has started are dropped.
        var console = _console;
        if (console is null) return;

        // The property is set through the dispatcher so the bound text updates on the UI thread.
        Application.Current.Dispatcher.Invoke(
            () => OutputText = console.Push(e.Line));
    }

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string outputText;

    [ObservableProperty]
    private bool canCancel;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunScannowAsync()
    {
        // A new source per run, so a cancel requested during an earlier run does not affect this
        // one.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        RunScannowCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();

        _console = new RepairConsole(
            PaneTitle,
            "Checking protected system files...",
            "Scanning");
        OutputText = _console.Start();
        StartHeartbeat();

        try
        {
            var result = await _sfcService.RunScannowAsync(_cts.Token, null);
            // The heartbeat stops before Finish so a later tick cannot overwrite the final summary
            // text.
            StopHeartbeat();
            OutputText = _console.Finish(result.Success, result.ExitCode);
            ActivityLog.Record(PaneTitle,
                "Protected system files verified",
                $"Scan finished with problems (exit {result.ExitCode})",
                result);
        }
        catch (OperationCanceledException)
        {
            StopHeartbeat();
            OutputText = _console.Canceled();
            ActivityLog.Canceled(PaneTitle, "Scan canceled before completion");
        }

        // Reached after success or cancellation, re-enabling Run and disabling Cancel.
        IsBusy = false;
        CanCancel = false;
        RunScannowCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private void StartHeartbeat()
    {
        _elapsed.Restart();
        _heartbeat = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _heartbeat.Tick += (_, _) =>
        {
            // Elapsed seconds are truncated, so 1.9 s shows as 1.
            if (_console is not null)
                OutputText = _console.Heartbeat((int)_elapsed.Elapsed.TotalSeconds);
        };
        _heartbeat.Start();
    }

    private void StopHeartbeat()
    {
        _heartbeat?.Stop();
        _heartbeat = null;
        _elapsed.Stop();
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Clicks after the first cancel request do nothing.
        if (_cts is not null && !_cts.IsCancellationRequested)
            _cts.Cancel();
    }

    /// <summary>
    /// Run stays disabled while a scan is in progress.
    /// </summary>
    private bool CanRun() => !IsBusy;
}
