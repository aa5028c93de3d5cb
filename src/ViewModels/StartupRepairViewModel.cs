/*
 * Drives the startup-repair pane. A scan asks the service for a report, copies its checks, summary
 * and encryption flag into bindable state, and records the outcome in the activity log. A remedy,
 * either taken from a check or the fixed restart-to-recovery action, is confirmed in a message box
 * and applied through the service; on success a fresh scan follows. Service output lines arrive
 * through an event and reach OutputText through a buffer. Each operation creates a
 * CancellationTokenSource that the cancel command shares, and IsBusy gates the commands so only
 * one operation runs at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels
{
    /// <summary>
    /// Backs the Startup Repair pane.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class StartupRepairViewModel : ObservableObject
    {
        /// <summary>
        /// Used as the source name for every activity log entry; dialog captions use the
        /// application name instead.
        /// </summary>
        private const string PaneTitle = "Startup Repair";

        /// <summary>
        /// Supplies scans, remedies and the output event; the constructor rejects null.
        /// </summary>
        private readonly IStartupRepairService _service;
        private readonly OutputBuffer _output;
        /// <summary>
        /// Replaced at the start of each scan or remedy, so CancelOperation targets the latest
        /// operation; null until the first one starts.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Each change re-queries CanExecute on the four commands: CanRun disables scan and both
        /// remedy commands while this is true, and CanCancelOperation enables cancel only while it
        /// is true.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
        [NotifyCanExecuteChangedFor(nameof(ApplyRemedyCommand))]
        [NotifyCanExecuteChangedFor(nameof(RestartToRecoveryCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
        private bool isBusy;

        /// <summary>
        /// Set and cleared together with IsBusy in both operations.
        /// </summary>
        [ObservableProperty]
        private bool canCancel;

        [ObservableProperty] private string outputText = string.Empty;

        /// <summary>Whether a scan has been run at least once — the checks list only means
        /// something after one has.</summary>
        [ObservableProperty] private bool hasScanned;

        /// <summary>The plain-language headline shown once a scan has run.</summary>
        [ObservableProperty] private string summary = "Run a scan to check what could stop this PC starting.";
        /// <summary>
        /// Starts true so nothing looks wrong before the first scan; it becomes false after any
        /// problems, a cancellation or a failure.
        /// </summary>
        [ObservableProperty] private bool summaryIsClean = true;

        /// <summary>Whether this PC's drive is encrypted, which changes what some fixes require.</summary>
        [ObservableProperty] private bool encryptionActive;

        /// <summary>
        /// Refilled from each report rather than replaced, so bindings to this instance stay valid.
        /// </summary>
        public ObservableCollection<StartupCheck> Checks { get; } = new();

        public StartupRepairViewModel(IStartupRepairService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _service.OnOutput += Service_OnOutput;

            // Buffer text reaches OutputText through this callback; each operation calls Flush
            // once it has finished writing.
            _output = new OutputBuffer(text => OutputText = text, 100, 2000000);
        }

        private void Service_OnOutput(object? sender, CommandOutputEventArgs e)
        {
            // Error lines get an [ERR] prefix, the same prefix used for failures raised inside
            // this class.
            string prefix = e.IsError ? "[ERR] " : string.Empty;
            _output.Append(prefix + e.Line + Environment.NewLine);
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task ScanAsync()
        {
            // A fresh source per scan, so a cancel left over from an earlier run cannot affect it.
            _cts = new CancellationTokenSource();
            IsBusy = true;
            CanCancel = true;
            // Old output and checks are cleared before the await, so a canceled or failed scan
            // leaves an empty list rather than stale results.
            _output.Clear();
            Checks.Clear();

            try
            {
                var report = await _service.ScanAsync(_cts.Token);
                foreach (var check in report.Checks)
                {
                    Checks.Add(check);
                }
                Summary = report.Summary;
                // Zero problems is the only clean result. For example, a report with ProblemCount
                // 2 gives a warning-styled summary and logs "2 startup problem(s) found" as
                // Warning.
                SummaryIsClean = report.ProblemCount == 0;
                EncryptionActive = report.IsEncryptionActive;
                HasScanned = true;

                _output.Flush();
                ActivityLog.Record(PaneTitle,
                    report.ProblemCount == 0
                        ? "Startup checks passed"
                        : $"{report.ProblemCount} startup problem(s) found",
                    report.ProblemCount == 0 ? ActivityOutcome.Success : ActivityOutcome.Warning);
            }
            catch (OperationCanceledException)
            {
                _output.Append("[INFO] Scan canceled." + Environment.NewLine);
                _output.Flush();
                // A cancellation still sets HasScanned, so the pane shows this summary instead of
                // the initial prompt.
                Summary = "The scan was canceled.";
                SummaryIsClean = false;
                HasScanned = true;
                ActivityLog.Canceled(PaneTitle, "Startup scan canceled");
            }
            catch (Exception ex)
            {
                _output.Append("[ERR] Scan failed: " + ex.Message + Environment.NewLine);
                _output.Flush();
                Summary = "The scan could not be completed.";
                SummaryIsClean = false;
                HasScanned = true;
                ActivityLog.Record(PaneTitle, "Startup scan failed: " + ex.Message, ActivityOutcome.Failed);
            }
            finally
            {
                // Runs on every path, so the commands are re-enabled even after an exception.
                IsBusy = false;
                CanCancel = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private Task ApplyRemedyAsync(StartupCheck? check)
        {
            // A null parameter or a check without a remedy does nothing: no dialog and no busy
            // state.
            if (check == null || !check.HasRemedy)
            {
                return Task.CompletedTask;
            }

            return RunRemedyAsync(check.Remedy, check.RemedyLabel);
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private Task RestartToRecoveryAsync()
            => RunRemedyAsync(StartupRemedy.RestartToRecovery, "Restart into recovery");

        /// <summary>
        /// Shared by both remedy commands: confirm, apply with cancellation, log the result, then
        /// re-scan on success while still busy.
        /// </summary>
        private async Task RunRemedyAsync(StartupRemedy remedy, string label)
        {
            // Confirmation comes before any state change, so declining leaves IsBusy and _cts
            // untouched.
            if (!Confirm(remedy, label))
            {
                return;
            }

            _cts = new CancellationTokenSource();
            IsBusy = true;
            CanCancel = true;

            try
            {
                OperationResult result = await _service.ApplyAsync(remedy, _cts.Token);
                _output.Flush();
                _output.Append("[RESULT] " + result.Message + Environment.NewLine);
                _output.Flush();

                ActivityLog.Record(PaneTitle, label + ": " + result.Message,
                    label + " failed: " + result.Message, result);

                // Re-check afterwards so the window shows the state the change actually
                // produced rather than asking the user to scan again themselves.
                if (result.Success)
                {
                    try
                    {
                        // Passed CancellationToken.None so a cancel request made after the remedy
                        // succeeded cannot interrupt the re-check; IsBusy stays true until this
                        // finishes.
                        var report = await _service.ScanAsync(CancellationToken.None);
                        Checks.Clear();
                        foreach (var check in report.Checks)
                        {
                            Checks.Add(check);
                        }
                        Summary = report.Summary;
                        SummaryIsClean = report.ProblemCount == 0;
                        EncryptionActive = report.IsEncryptionActive;
                        _output.Flush();
                    }
                    catch (Exception scanEx)
                    {
                        // A failed re-check only adds a warning. The remedy's result is already
                        // logged, and because Checks.Clear runs after the await, the previous
                        // checks stay listed.
                        _output.Append("[WARN] The repair completed, but re-checking failed: "
                            + scanEx.Message + Environment.NewLine);
                        _output.Flush();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _output.Append("[INFO] " + label + " canceled." + Environment.NewLine);
                _output.Flush();
                ActivityLog.Canceled(PaneTitle, label + " canceled");
            }
            catch (Exception ex)
            {
                _output.Append($"[ERR] {label} failed: {ex.Message}{Environment.NewLine}");
                _output.Flush();
                ActivityLog.Record(PaneTitle, label + " failed: " + ex.Message, ActivityOutcome.Failed);
            }
            finally
            {
                IsBusy = false;
                CanCancel = false;
            }
        }

        /// <summary>
        /// Only a Yes answer returns true. The default button is No, so pressing Enter declines.
        /// Remedies flagged dangerous get a warning icon instead of a question icon.
        /// </summary>
        private bool Confirm(StartupRemedy remedy, string label)
        {
            // Remedies without their own arm fall back to a plain question naming the label. The
            // restart text reads EncryptionActive from the last scan, so before any scan it shows
            // the save-your-work line.
            var (text, dangerous) = remedy switch
            {
                StartupRemedy.EnableRecoveryEnvironment => (
                    "Turn the recovery environment back on?\n\n" +
                    "This lets Windows repair itself if this PC fails to start. It does not " +
                    "change how this PC starts today.", false),

                StartupRemedy.RevertPendingUpdates => (
                    "Roll back the part-applied update?\n\n" +
                    "This undoes an update that is stuck half-installed, which is what makes a PC " +
                    "loop on \"Undoing changes\" at startup.\n\n" +
                    "It can take several minutes and must not be interrupted. You will need to " +
                    "restart afterwards, and the update will be offered again later.", true),

                StartupRemedy.SuspendEncryptionForRestart => (
                    "Pause drive encryption for one restart?\n\n" +
                    "Nothing is decrypted, and protection turns itself back on after the next " +
                    "restart. This is what lets a boot repair run without Windows asking for " +
                    "your recovery key.", false),

                StartupRemedy.RebuildBootFiles => (
                    "Recreate this PC's startup files?\n\n" +
                    "THIS CANNOT BE UNDONE. Saving a copy of the boot settings first does not " +
                    "reverse it — the copy does not include the startup files themselves or " +
                    "this PC's firmware entries.\n\n" +
                    "If this PC's drive is encrypted, the next start will ask for your " +
                    "48-digit recovery key. That key is not stored on this PC.\n\n" +
                    "Only continue if this PC already fails to start, and you have your " +
                    "recovery key to hand.", true),

                StartupRemedy.RestartToRecovery => (
                    "Open the recovery menu on the next restart?\n\n" +
                    "Nothing happens until you restart yourself — this only flags the next start. " +
                    "From there, choose Troubleshoot > Advanced options > Startup Repair.\n\n" +
                    (EncryptionActive
                        ? "This PC's drive is encrypted, so the recovery menu will ask for your " +
                          "48-digit recovery key before it opens. Make sure you have it first."
                        : "Save your work before restarting."), true),

                _ => ("Run \"" + label + "\"?", false)
            };

            // When a main window exists it becomes the dialog's owner; otherwise an ownerless box
            // with the same buttons, icon and default is shown.
            return System.Windows.Application.Current?.MainWindow is { } owner
                ? System.Windows.MessageBox.Show(owner, text, label + " — WinRepairSuite",
                    MessageBoxButton.YesNo,
                    dangerous ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    MessageBoxResult.No)
                    == MessageBoxResult.Yes
                : System.Windows.MessageBox.Show(text, label + " — WinRepairSuite",
                    MessageBoxButton.YesNo,
                    dangerous ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    MessageBoxResult.No)
                    == MessageBoxResult.Yes;
        }

        [RelayCommand(CanExecute = nameof(CanCancelOperation))]
        private void CancelOperation()
        {
            // Skipped once cancellation has been requested, so repeated clicks add only one
            // notice. The running operation reports the cancel itself when its awaited call
            // throws.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                _output.Append("[INFO] Cancellation requested..." + Environment.NewLine);
            }
        }

        /// <summary>
        /// The two predicates are exact opposites, so cancel is available exactly when the other
        /// commands are not.
        /// </summary>
        private bool CanRun() => !IsBusy;
        private bool CanCancelOperation() => IsBusy;
    }
}
