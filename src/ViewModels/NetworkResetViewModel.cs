/*
 * Runs the network reset through INetworkResetService and mirrors its progress and final outcome
 * into bindable state. RunFixAsync seeds Steps with the service's stage names and passes a
 * Progress callback that completes each stage as it reports. It then publishes the outcome to the
 * result properties and the activity log. CancelOperation signals the shared
 * CancellationTokenSource. Both commands' availability depends on IsBusy, so Notify has to run
 * after each change to it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

public partial class NetworkResetViewModel : ObservableObject
{
    const string PaneTitle = "Slow Internet";

    readonly INetworkResetService _networkResetService;
    /// <summary>
    /// Replaced on every run, so CancelOperation only reaches the run that is currently in flight.
    /// </summary>
    CancellationTokenSource? _cts;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool canCancel;
    [ObservableProperty] private bool hasResult;
    [ObservableProperty] private CheckState resultState = CheckState.Unknown;
    [ObservableProperty] private string resultHeadline = string.Empty;
    [ObservableProperty] private string resultDetail = string.Empty;
    [ObservableProperty] private bool restartRequired;

    public StepRunner Steps { get; } = new() { Noun = "stage" };

    public NetworkResetViewModel(INetworkResetService networkResetService)
    {
        _networkResetService = networkResetService;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunFixAsync()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        HasResult = false;
        RestartRequired = false;
        // IsBusy has changed, so both commands re-query CanRun and CanCancelOperation: Run becomes
        // disabled and Cancel becomes enabled.
        Notify();

        Steps.Begin(_networkResetService.StepNames);

        // Progress<T> captures the synchronization context when it is constructed, so stage
        // updates raised by the service are marshalled back to the thread that started the run.
        var progress = new Progress<OperationStep>(done =>
            Steps.Complete(done.Name, done.State, done.Finding, done.Detail));

        OperationOutcome? outcome = null;
        try
        {
            outcome = await _networkResetService.RunFixAsync(progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancel, outcome stays null, so no result panel or activity-log entry is produced;
            // only the unfinished stages are marked.
            Steps.AbandonRemaining("Canceled");
        }
        catch (Exception ex)
        {
            Steps.AbandonRemaining("Not run");
            // Any other failure becomes an Unknown outcome carrying the exception message, so it
            // is still shown and logged rather than lost.
            outcome = new OperationOutcome
            {
                State = CheckState.Unknown,
                Headline = "The reset could not be completed",
                Detail = ex.Message,
            };
        }

        IsBusy = false;
        CanCancel = false;

        if (outcome != null)
        {
            ResultState = outcome.State;
            ResultHeadline = outcome.Headline;
            ResultDetail = outcome.Detail;
            RestartRequired = outcome.RestartRequired;
            HasResult = true;

            // Only an Ok state counts as success; any other state, including the Unknown built
            // from an exception, is logged as failed along with the outcome's FailureCount.
            ActivityLog.Record(
                PaneTitle,
                outcome.State == CheckState.Ok
                    ? "Network connection reset — restart required"
                    : $"Network reset incomplete ({outcome.FailureCount} stage(s) failed)",
                outcome.State == CheckState.Ok ? ActivityOutcome.Success : ActivityOutcome.Failed);
        }

        Notify();
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        if (_cts is not null && !_cts.IsCancellationRequested)
            _cts.Cancel();
    }

    void Notify()
    {
        RunFixCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
    }

    bool CanRun() => !IsBusy;
    bool CanCancelOperation() => IsBusy;
}
