/*
 * Lets the user check a fixed drive's file system, run a surface scan, or schedule a check for the
 * next restart. The tool's output streams into OutputText, and its exit code is summarized in the
 * result fields. Each run command first calls RequireAdmin, then sets IsBusy, whose setter
 * re-queries all four commands. The two scans also create a fresh _cts that CancelOperation can
 * signal, and wrap their work in a single Steps stage through BeginStage and EndStage. Output
 * lines arrive through the service's OnOutput event and are appended on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels
{
    public partial class ChkdskViewModel : ObservableObject
    {
        private const string PaneTitle = "Check Disk";

        private readonly IChkdskService _chkdskService;
        /// <summary>
        /// Only the two scan commands create a new source; scheduling a restart check leaves the
        /// previous one in place.
        /// </summary>
        private CancellationTokenSource _cts;

        private ObservableCollection<string> _availableDrives = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableDrives { get => _availableDrives; set => SetProperty(ref _availableDrives, value); }

        /// <summary>
        /// Overwritten by the constructor with the first fixed drive when one exists.
        /// </summary>
        private string _selectedDrive = "C:";
        public string SelectedDrive { get => _selectedDrive; set => SetProperty(ref _selectedDrive, value); }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // CanRun and CanCancelOperation read IsBusy, so every command re-queries here.
                if (!SetProperty(ref _isBusy, value)) return;
                RunChkdskNowCommand.NotifyCanExecuteChanged();
                RunBadSectorScanCommand.NotifyCanExecuteChanged();
                ScheduleOnRebootCommand.NotifyCanExecuteChanged();
                CancelOperationCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Starts null; appending to it still works because string concatenation treats null as
        /// empty.
        /// </summary>
        private string _outputText;
        public string OutputText { get => _outputText; set => SetProperty(ref _outputText, value); }

        private bool _canCancel;
        public bool CanCancel { get => _canCancel; set => SetProperty(ref _canCancel, value); }

        public ChkdskViewModel(IChkdskService chkdskService)
        {
            _chkdskService = chkdskService;
            // Output the service raises at any point is appended to OutputText.
            _chkdskService.OnOutput += ChkdskService_OnOutput;

            // DriveInfo names end in a backslash, so a fixed drive reported as D:\ becomes D:;
            // removable, network and optical drives are left out.
            var drives = DriveInfo.GetDrives()
                                  .Where(d => d.DriveType == DriveType.Fixed)
                                  .Select(d => d.Name.Replace("\\", ""))
                                  .ToList();
            AvailableDrives = new ObservableCollection<string>(drives);
            // With no fixed drives the list stays empty and the selection falls back to C:.
            SelectedDrive = AvailableDrives.FirstOrDefault() ?? "C:";
        }

        private void ChkdskService_OnOutput(object sender, CommandOutputEventArgs e)
        {
            var prefix = e.IsError ? "[ERR] " : "";
            var toAppend = prefix + e.Line + Environment.NewLine;

            // The event may fire off the UI thread; Invoke runs the append on the dispatcher and
            // blocks the raising thread until it is done.
            System.Windows.Application.Current.Dispatcher.Invoke(() => OutputText += toAppend);
        }

        /// <summary>
        /// One-step progress for the drive-check actions.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public StepRunner Steps { get; } = new StepRunner { Noun = "stage" };

        /// <summary>How the last drive check finished.</summary>
        [ObservableProperty]
        private CheckState _resultState = CheckState.Unknown;

        [ObservableProperty]
        private string _resultHeadline = string.Empty;

        [ObservableProperty]
        private string _resultDetail = string.Empty;

        [ObservableProperty]
        private bool _hasResult;

        /// <summary>
        /// Clears the previous result and resets Steps to one pending stage named after the action
        /// and drive, such as "Checking D:".
        /// </summary>
        private void BeginStage(string stageName)
        {
            HasResult = false;
            Steps.Begin(new[] { stageName });
        }

        /// <summary>
        /// Translates the exit code: 0 is Ok, 1 and 2 are Warning, 3 is Problem, and any other code
        /// falls back to result.Success with the service's message as detail. The stage row gets
        /// the specific headline while the pane headline is a per-state sentence; for example exit
        /// 1 shows "Problems fixed" on the stage and "This drive needs attention" above the result.
        /// </summary>
        private void EndStage(string stageName, OperationResult result, bool readOnlyScan)
        {
            CheckState state;
            string headline;
            string detail;
            switch (result.ExitCode)
            {
                case 0:
                    state = CheckState.Ok; headline = "No problems";
                    detail = "The drive was checked and nothing needed fixing.";
                    break;
                case 1:
                    state = CheckState.Warning; headline = "Problems fixed";
                    detail = "Errors were found and repaired. Restart when convenient.";
                    break;
                case 2:
                    state = CheckState.Warning; headline = "Needs a repair pass";
                    // Decides whether exit 2 means a repair still has to be scheduled or that a
                    // restart will finish work already done; both scan commands pass true, so they
                    // get the first wording.
                    detail = readOnlyScan
                        ? "Problems were found that this read-only check cannot fix. Schedule a repair for the next restart."
                        : "Housekeeping was performed. A restart is needed to finish.";
                    break;
                case 3:
                    state = CheckState.Problem; headline = "Could not be checked";
                    detail = "The drive could not be checked. It may be in use, or failing.";
                    break;
                default:
                    state = result.Success ? CheckState.Ok : CheckState.Problem;
                    headline = result.Success ? "Completed" : "Did not complete";
                    detail = result.Message;
                    break;
            }

            Steps.Complete(stageName, state, headline, detail);
            ResultState = state;
            ResultHeadline = state switch
            {
                CheckState.Ok      => "This drive is healthy",
                CheckState.Warning => "This drive needs attention",
                CheckState.Problem => "This drive could not be checked",
                _                  => "The check did not finish",
            };
            ResultDetail = detail;
            HasResult = true;
        }

        /// <summary>Checking a drive needs administrator rights; say so plainly if it lacks them.</summary>
        private bool RequireAdmin()
        {
            // When elevated nothing is touched; otherwise the stage list is cleared and the
            // explanation replaces any earlier result.
            if (PermissionHelper.IsElevated()) return true;
            Steps.Reset();
            ResultState = CheckState.Problem;
            ResultHeadline = "This needs administrator rights";
            ResultDetail =
                "Checking a drive requires administrator rights, and WinRepairSuite is not running with them. " +
                "Use 'Restart as administrator' at the top of the window, then try again. Nothing was changed.";
            HasResult = true;
            return false;
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RunChkdskNowAsync()
        {
            // Returns before IsBusy or OutputText change, so the pane shows the administrator
            // message instead of starting a run.
            if (!RequireAdmin()) return;
            // A fresh source per run, so a cancel from an earlier run does not carry over.
            _cts = new CancellationTokenSource();
            IsBusy = true;
            CanCancel = true;
            OutputText = string.Empty;
            var stage = "Checking " + SelectedDrive;
            BeginStage(stage);

            var result = await _chkdskService.RunChkdskNowAsync(SelectedDrive, _cts.Token);
            EndStage(stage, result, readOnlyScan: true);

            IsBusy = false;
            CanCancel = false;
            // The failure wording carries the exit code, for example "Check of D: failed (exit
            // 3)".
            ActivityLog.Record(PaneTitle,
                               "Checked " + SelectedDrive + " for file system errors",
                               $"Check of {SelectedDrive} failed (exit {result.ExitCode})", result);
            // A trailing marker line after the streamed output records the exit code either way.
            if (!result.Success)
            {
                OutputText += $"[RESULT] CHKDSK {SelectedDrive} returned code {result.ExitCode}{Environment.NewLine}";
            }
            else
            {
                OutputText += $"[RESULT] CHKDSK {SelectedDrive} succeeded (exit {result.ExitCode}){Environment.NewLine}";
            }
        }

        [SupportedOSPlatform("windows")]
        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RunBadSectorScanAsync()
        {
            if (!RequireAdmin()) return;
            _cts = new CancellationTokenSource();
            IsBusy = true;
            CanCancel = true;
            OutputText = string.Empty;
            var stage = "Surface scan of " + SelectedDrive;
            BeginStage(stage);

            // Same flow as RunChkdskNowAsync, with a different stage name and service call.
            var result = await _chkdskService.RunBadSectorScanAsync(SelectedDrive, _cts.Token);
            EndStage(stage, result, readOnlyScan: true);

            IsBusy = false;
            CanCancel = false;
            ActivityLog.Record(PaneTitle,
                               "Deep scan of " + SelectedDrive + " completed",
                               $"Deep scan of {SelectedDrive} failed (exit {result.ExitCode})", result);
            if (!result.Success)
            {
                OutputText += $"[RESULT] Deep scan {SelectedDrive} returned code {result.ExitCode}{Environment.NewLine}";
            }
            else
            {
                OutputText += $"[RESULT] Deep scan {SelectedDrive} succeeded (exit {result.ExitCode}){Environment.NewLine}";
            }
        }

        [SupportedOSPlatform("windows")]
        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task ScheduleOnRebootAsync()
        {
            // Takes no token and leaves CanCancel false; it does not touch Steps or the result
            // fields, so the outcome appears only in the activity log and the output text.
            if (!RequireAdmin()) return;
            IsBusy = true;
            OutputText = string.Empty;
            var result = await _chkdskService.ScheduleChkdskOnRebootAsync(SelectedDrive);
            IsBusy = false;
            ActivityLog.Record(PaneTitle,
                               "Scheduled a check of " + SelectedDrive + " for next restart",
                               "Could not schedule a check of " + SelectedDrive, result);
            if (!result.Success)
            {
                OutputText += "[RESULT] Failed to schedule CHKDSK on reboot for " + SelectedDrive + Environment.NewLine;
            }
            else
            {
                OutputText += "[RESULT] CHKDSK scheduled on reboot for " + SelectedDrive + Environment.NewLine;
            }
        }

        [RelayCommand(CanExecute = nameof(CanCancelOperation))]
        private void CancelOperation()
        {
            // Guarded so repeated cancel requests cancel once and add the info line once.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                OutputText += "[INFO] Operation canceled by user.\n";
            }
        }

        /// <summary>
        /// Both predicates read IsBusy, whose setter raises the re-query for every command.
        /// </summary>
        private bool CanRun() => !IsBusy;
        private bool CanCancelOperation() => IsBusy;
    }
}
