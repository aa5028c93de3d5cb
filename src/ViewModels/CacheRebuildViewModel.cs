/*
 * Runs the cache rebuild service from a command and turns its outcome into the pane's result
 * fields and an activity-log entry. RebuildCacheAsync sets the busy flags and seeds Steps with the
 * service's stage names. A Progress callback then marks each stage done as the service reports it.
 * Finally the returned outcome, or one built from an exception, fills ResultState, ResultHeadline
 * and ResultDetail. CancelOperation signals the token in _cts for the current run. The busy flag
 * is a generated property that does not refresh the commands, so Notify must follow its changes
 * for both commands to re-evaluate CanRun and CanCancelOperation.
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
    /// Drives the Cache Rebuild pane: rebuilds the icon and thumbnail caches,
    /// then reports how the rebuild finished.
    /// </summary>
    public partial class CacheRebuildViewModel : ObservableObject
    {
        private const string PaneTitle = "Cache Rebuild";

        private readonly ICacheRebuildService _service;
        /// <summary>
        /// Replaced at the start of each run; CancelOperation cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cts;

        public CacheRebuildViewModel(ICacheRebuildService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Stage-by-stage progress for the rebuild.
        /// </summary>
        public StepRunner Steps { get; } = new StepRunner
        {
            Noun = "stage"
        };

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _canCancel;

        [ObservableProperty]
        private bool _hasResult;

        /// <summary>How the rebuild finished.</summary>
        [ObservableProperty]
        private CheckState _resultState = CheckState.Unknown;

        [ObservableProperty]
        private string _resultHeadline = string.Empty;

        [ObservableProperty]
        private string _resultDetail = string.Empty;

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RebuildCacheAsync()
        {
            _cts = new CancellationTokenSource();
            IsBusy = true;
            CanCancel = true;
            HasResult = false;
            // Setting IsBusy does not make the commands re-query, so without this the Rebuild
            // command would stay enabled during the run.
            Notify();

            Steps.Begin(_service.StepNames);
            // Progress captures the synchronization context where it is created, so when the
            // command starts on the UI thread, each finished stage is applied to Steps on that
            // thread.
            var progress = new Progress<OperationStep>(done =>
                Steps.Complete(done.Name, done.State, done.Finding, done.Detail));

            OperationOutcome result;
            try
            {
                result = await _service.RebuildCacheAsync(progress, _cts.Token);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised by cancellation, becomes a Problem outcome
                // carrying the exception message, so the code below always has a result to show.
                result = new OperationOutcome
                {
                    State = CheckState.Problem,
                    Headline = "Cache rebuild did not finish",
                    Detail = ex.Message,
                };
            }

            // Stages the service never reported, for example after an early failure, are marked
            // "Not run" rather than left pending.
            Steps.AbandonRemaining("Not run");
            IsBusy = false;
            CanCancel = false;

            ResultState = result.State;
            ResultHeadline = result.Headline;
            ResultDetail = result.Detail;
            HasResult = true;

            var summary = result.State == CheckState.Ok
                ? "Icon and thumbnail caches rebuilt"
                : result.Headline;
            // A result left Unknown is logged as canceled; Problem and any other state count as
            // failed.
            var outcome = result.State switch
            {
                CheckState.Ok      => ActivityOutcome.Success,
                CheckState.Warning => ActivityOutcome.Warning,
                CheckState.Unknown => ActivityOutcome.Canceled,
                _                  => ActivityOutcome.Failed,
            };
            ActivityLog.Record(PaneTitle, summary, outcome);
            Notify();
        }

        [RelayCommand(CanExecute = nameof(CanCancelOperation))]
        private void CancelOperation()
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        private void Notify()
        {
            RebuildCacheCommand.NotifyCanExecuteChanged();
            CancelOperationCommand.NotifyCanExecuteChanged();
        }

        private bool CanRun() => !IsBusy;
        private bool CanCancelOperation() => IsBusy;
    }
}
