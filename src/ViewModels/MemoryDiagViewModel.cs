/*
 * Lets the user queue or cancel a restart-time memory test and exposes the queued state, status
 * text and last result as bindable properties. The constructor starts reading the queued state
 * without awaiting it. Each command sets the busy flag, calls the service, turns any exception
 * into a Problem outcome, shows and logs the outcome, then reads the queued state again. Both
 * commands can only run depending on IsBusy and IsScheduled, so they are re-checked whenever
 * either changes.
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
    /// Drives the Memory Diagnostic Tool page. The memory test runs on the next restart, so this view model
    /// queues it, checks whether it is queued, and cancels it so the next start is back to normal.
    /// </summary>
    public partial class MemoryDiagViewModel : ObservableObject
    {
        /// <summary>
        /// Pane name passed to ActivityLog.Record for every log entry from this page.
        /// </summary>
        private const string PaneTitle = "Memory Test";

        private readonly IMemoryDiagService _service;

        [ObservableProperty] private bool isBusy;

        /// <summary>True when a diagnostic is already queued for the next restart, false when nothing is queued,
        /// and null until the state has been read (or if it could not be read).</summary>
        [ObservableProperty] private bool? isScheduled;

        [ObservableProperty] private string scheduleStatus = "Checking whether a test is already queued...";

        [ObservableProperty] private bool hasResult;
        [ObservableProperty] private CheckState resultState = CheckState.Unknown;
        [ObservableProperty] private string resultHeadline = string.Empty;
        [ObservableProperty] private string resultDetail = string.Empty;

        public MemoryDiagViewModel(IMemoryDiagService service)
        {
            _service = service;
            // The read finishes after construction. Until then IsScheduled stays null, so
            // scheduling is allowed and canceling is not.
            _ = RefreshStateAsync();
        }

        private async Task RefreshStateAsync()
        {
            bool? scheduled;
            try
            {
                scheduled = await _service.IsScheduledAsync(CancellationToken.None);
            }
            catch
            {
                scheduled = null;
            }

            IsScheduled = scheduled;
            ScheduleStatus = scheduled switch
            {
                true => "A memory test is queued for your next restart.",
                false => "No memory test is queued.",
                null => "Whether a test is queued could not be read - this needs administrator rights."
            };

            // IsScheduled changed here outside either command, so without this the buttons would
            // keep their old enabled state.
            ScheduleCommand.NotifyCanExecuteChanged();
            CancelScheduleCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand(CanExecute = nameof(CanSchedule))]
        private async Task ScheduleAsync()
        {
            IsBusy = true;
            HasResult = false;
            // Re-checking while IsBusy is true disables both buttons, so a second click cannot
            // start an overlapping call.
            Notify();

            OperationOutcome outcome;
            try
            {
                outcome = await _service.ScheduleAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                outcome = new OperationOutcome { State = CheckState.Problem, Headline = "The memory test could not be scheduled", Detail = ex.Message };
            }

            Apply(outcome, "Memory test queued for next restart");
            IsBusy = false;
            // Reads the real state instead of trusting the outcome, so IsScheduled matches the
            // service even after a failed call.
            await RefreshStateAsync();
            Notify();
        }

        [RelayCommand(CanExecute = nameof(CanCancelSchedule))]
        private async Task CancelScheduleAsync()
        {
            IsBusy = true;
            HasResult = false;
            Notify();

            OperationOutcome outcome;
            try
            {
                outcome = await _service.CancelAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                outcome = new OperationOutcome { State = CheckState.Problem, Headline = "The scheduled memory test could not be canceled", Detail = ex.Message };
            }

            Apply(outcome, "Scheduled memory test canceled");
            IsBusy = false;
            await RefreshStateAsync();
            Notify();
        }

        private void Apply(OperationOutcome outcome, string successLog)
        {
            ResultState = outcome.State;
            ResultHeadline = outcome.Headline;
            ResultDetail = outcome.Detail;
            HasResult = true;
            // An Ok outcome logs the fixed successLog text as Success. Every other state logs
            // outcome.Headline as Failed.
            ActivityLog.Record(PaneTitle, outcome.State == CheckState.Ok ? successLog : outcome.Headline,
                outcome.State == CheckState.Ok ? ActivityOutcome.Success : ActivityOutcome.Failed);
        }

        private void Notify()
        {
            ScheduleCommand.NotifyCanExecuteChanged();
            CancelScheduleCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// When IsScheduled is null (unknown), scheduling is still allowed, but canceling needs an
        /// explicit true.
        /// </summary>
        private bool CanSchedule() => !IsBusy && IsScheduled != true;
        private bool CanCancelSchedule() => !IsBusy && IsScheduled == true;
    }
}
