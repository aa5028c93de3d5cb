/*
 * Drives the Temp Cleanup pane. It runs the service with the three ticked areas, streams service
 * output into OutputText through a buffer, and advances the step timeline from progress reports.
 * When the run ends it publishes the outcome and records it in the activity log. IsBusy gates both
 * commands, and Notify must follow each change to IsBusy so the bound buttons re-query CanExecute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels
{
    /// <summary>
    /// View model for the Temp Cleanup pane. Cleans the user %TEMP% directory,
    /// %SystemRoot%\Temp and the Recycle Bin through the temp clean service and
    /// reports the outcome.
    /// </summary>
    public partial class TempCleanViewModel : ObservableObject
    {
        private const string PaneTitle = "Temp Cleanup";

        private readonly ITempCleanService _tempCleanService;
        private readonly OutputBuffer _output;
        /// <summary>
        /// Replaced on each run. CancelOperation only ever cancels the most recent source.
        /// </summary>
        private CancellationTokenSource? _cts;

        [ObservableProperty]
        private bool cleanUserTemp = true;

        [ObservableProperty]
        private bool cleanWindowsTemp = true;

        [ObservableProperty]
        private bool cleanRecycleBin;

        /// <summary>
        /// Drives the step timeline above the Final Verdict. One step per
        /// selected area.
        /// </summary>
        public StepRunner Steps { get; } = new() { Noun = "area" };

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private bool canCancel;

        [ObservableProperty]
        private string outputText = string.Empty;

        [ObservableProperty]
        private bool hasResult;

        [ObservableProperty]
        private CheckState resultState = CheckState.Unknown;   // drives the verdict glyph, not the headline

        [ObservableProperty]
        private string resultHeadline = string.Empty;

        [ObservableProperty]
        private string resultDetail = string.Empty;

        public TempCleanViewModel(ITempCleanService tempCleanService)
        {
            _tempCleanService = tempCleanService ?? throw new ArgumentNullException(nameof(tempCleanService));
            // Subscribed once for the view model's lifetime, so output from every run lands in the
            // same buffer.
            _tempCleanService.OnOutput += TempCleanService_OnOutput;
            _output = new OutputBuffer(text => OutputText = text, 100, 2000000);
        }

        private void TempCleanService_OnOutput(object? sender, CommandOutputEventArgs e)
        {
            // Error lines get an [ERR] prefix so they stand out in the shared output text.
            var prefix = e.IsError ? "[ERR] " : string.Empty;
            _output.Append(prefix + e.Line + Environment.NewLine);
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RunTempCleanupAsync()
        {
            _cts = new CancellationTokenSource();

            IsBusy = true;
            CanCancel = true;
            // Hides the previous verdict while the new run is in progress.
            HasResult = false;
            // IsBusy is now true, so this disables Run and enables Cancel.
            Notify();

            // One trail step per area the user left ticked, in execution order —
            // unticked areas never produce a step at all.
            Steps.Begin(TempCleanService.StepsFor(CleanUserTemp, CleanWindowsTemp, CleanRecycleBin));

            // Progress<T> posts callbacks to the synchronization context captured when it is
            // created, so when that happens on the UI thread the steps complete on the UI thread.
            var progress = new Progress<OperationStep>(done =>
                Steps.Complete(done.Name, done.State, done.Finding, done.Detail));

            OperationOutcome outcome;
            try
            {
                outcome = await _tempCleanService.RunTempCleanupAsync(
                    CleanUserTemp, CleanWindowsTemp, CleanRecycleBin, progress, _cts.Token);
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation surfaced as one, becomes a Problem
                // outcome that is later logged as Failed.
                outcome = new OperationOutcome
                {
                    State = CheckState.Problem,
                    Headline = "Cleanup did not finish",
                    Detail = ex.Message
                };
            }

            // Steps that never reported back, for example after a cancel or exception, are marked
            // Not run.
            Steps.AbandonRemaining("Not run");

            IsBusy = false;
            CanCancel = false;
            ResultState = outcome.State;
            ResultHeadline = outcome.Headline;
            ResultDetail = outcome.Detail;
            HasResult = true;

            // The activity log wants what was done rather than the success headline.
            var operation = outcome.State == CheckState.Ok ? "Temporary files removed" : outcome.Headline;
            // Unknown is treated as cancellation. Problem and any other state log as Failed.
            var logOutcome = outcome.State switch
            {
                CheckState.Ok => ActivityOutcome.Success,
                CheckState.Warning => ActivityOutcome.Warning,
                CheckState.Unknown => ActivityOutcome.Canceled,
                _ => ActivityOutcome.Failed,
            };
            ActivityLog.Record(PaneTitle, operation, logOutcome);

            // IsBusy is false again, so Run re-enables and Cancel disables.
            Notify();
        }

        private void Notify()
        {
            RunTempCleanupCommand.NotifyCanExecuteChanged();
            CancelOperationCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand(CanExecute = nameof(CanCancelOperation))]
        private void CancelOperation()
        {
            // Cancels only once, so repeated clicks do not append the info line again.
            if (_cts is { IsCancellationRequested: false } cts)
            {
                cts.Cancel();
                _output.Append("[INFO] Temp cleanup cancellation requested..." + Environment.NewLine);
            }
        }

        private bool CanRun() => !IsBusy;

        /// <summary>
        /// Cancel is offered only while a run is in progress.
        /// </summary>
        private bool CanCancelOperation() => IsBusy;
    }
}
