/*
 * Lets the user pick which of four Windows services to repair, runs the repair through the
 * injected service, and shows its streamed output in OutputText through a bounded buffer. The run
 * command clears the buffer, awaits the repair, flushes, records the result in the activity log
 * and appends a summary line. IsBusy switches which of the run and cancel commands can execute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

public partial class ServicesRepairViewModel : ObservableObject
{
    private const string PaneTitle = "Services Repair";
    private readonly IServicesRepairService _service;
    /// <summary>
    /// A new source is created on each run, and the cancel command signals the current one.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly OutputBuffer _output;

    // Default all services to checked - user can uncheck if they want to skip a service
    [ObservableProperty]
    private bool repairPrintSpooler = true;

    [ObservableProperty]
    private bool repairWindowsAudio = true;

    [ObservableProperty]
    private bool repairWindowsSearch = true;

    [ObservableProperty]
    private bool repairSysMain = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunRepairCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string outputText = string.Empty;

    [ObservableProperty]
    private bool canCancel;

    public ServicesRepairViewModel(IServicesRepairService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _service.OnOutput += Service_OnOutput;
        // OutputText is set only through this callback, so the view sees what the buffer passes
        // on.
        _output = new OutputBuffer(text => OutputText = text, bufferSizeLines: 100, maxChars: 2_000_000);
    }

    private void Service_OnOutput(object? sender, CommandOutputEventArgs e)
    {
        // Error lines get an "[ERR] " prefix, and every line ends with a newline so entries stay
        // on separate lines.
        string line = (e.IsError ? "[ERR] " : "") + e.Line + Environment.NewLine;
        _output.Append(line);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunRepairAsync()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        _output.Clear();

        OperationResult result = await _service.RepairServicesAsync(RepairPrintSpooler, RepairWindowsAudio, RepairWindowsSearch, RepairSysMain, _cts.Token);

        // Flushing first puts any pending service output above the [RESULT] line.
        _output.Flush();

        ActivityLog.Record(PaneTitle,
            result.Message,
            "Services repair failed: " + result.Message,
            result);

        if (!result.Success)
        {
            _output.Append($"[RESULT] Services repair failed (exit {result.ExitCode}): {result.Message}{Environment.NewLine}");
        }
        else
        {
            _output.Append($"[RESULT] Services repair succeeded: {result.Message}{Environment.NewLine}");
        }
        _output.Flush();

        // Clearing IsBusy re-enables run and disables cancel, through the
        // NotifyCanExecuteChangedFor attributes.
        IsBusy = false;
        CanCancel = false;
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // The guard stops repeated clicks from cancelling again and writing the info line twice.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            _cts.Cancel();
            _output.Append($"[INFO] Services repair cancellation requested...{Environment.NewLine}");
        }
    }

    private bool CanRun() => !IsBusy;
    private bool CanCancelOperation() => IsBusy;
}
