/*
 * Runs the boot configuration check and the rebuild for the Boot Repair pane, and turns the
 * service's results into the verdict, headline, detail and recreate recommendation that the view
 * binds to. A check seeds the StepRunner with the service's check names and fills it in as
 * progress arrives. The rebuild asks for confirmation first, and a successful rebuild leaves an
 * advisory conclusion asking the user to check again. Both operations share the cancellation
 * source, the busy and cancel flags and the output text. NotifyCommands follows every change to
 * IsBusy, because the commands' CanExecute reads it.
 */
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

/// <summary>
/// Shows every boot-configuration check result and makes clear whether rebuilding is really needed.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class BootRepairViewModel : ObservableObject
{
    private readonly IBootRepairService _service;
    /// <summary>
    /// Replaced at the start of each check or rebuild, so CancelOperation always targets the
    /// current one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BootRepairViewModel(IBootRepairService service)
    {
        _service = service;
        // Service output from either operation ends up in OutputText through this handler.
        _service.OnOutput += Service_OnOutput;
    }

    private const string PaneTitle = "Boot Repair";

    public StepRunner Steps { get; } = new() { Noun = "check" };

    [ObservableProperty] private string outputText = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool canCancel;

    /// <summary>True once there is a conclusion to show.</summary>
    [ObservableProperty] private bool hasConclusion;

    [ObservableProperty] private string conclusionHeadline = string.Empty;
    [ObservableProperty] private string conclusionDetail = string.Empty;
    [ObservableProperty] private BootVerdict verdict;

    /// <summary>Whether <c>bcdboot</c> is the recommended repair after the last check.</summary>
    [ObservableProperty] private bool recreateRecommended;

    private void Service_OnOutput(object? sender, CommandOutputEventArgs e)
    {
        var prefix = e.IsError ? "[ERR] " : "";
        var line = prefix + e.Line + Environment.NewLine;
        // Output can arrive off the UI thread, so the append is marshalled through the dispatcher.
        // Without an Application the line is dropped; an error line "x" becomes "[ERR] x" plus a
        // newline.
        _ = Application.Current?.Dispatcher.Invoke(() => OutputText += line);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CheckBootConfigAsync()
    {
        // Earlier results are cleared before scanning, so a stale verdict or recommendation never
        // shows next to a new run.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        OutputText = string.Empty;
        HasConclusion = false;
        RecreateRecommended = false;
        Verdict = BootVerdict.NotRun;
        // With IsBusy now true, this disables check and rebuild and enables cancel.
        NotifyCommands();

        Steps.Begin(_service.CheckNames);

        // Progress<T> posts to the context it was created in, so Complete runs on the UI thread.
        var progress = new Progress<OperationStep>(done =>
            Steps.Complete(done.Name, done.State, done.Finding, done.Detail));

        // Stays null on cancellation or failure, which sends control to the abandon branch below.
        BootConfigReport? report = null;
        try
        {
            report = await _service.ScanAsync(progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            OutputText += "[INFO] Check canceled by user." + Environment.NewLine;
        }
        catch (Exception ex)
        {
            // Any other failure is reported in the output instead of being rethrown from the
            // command.
            OutputText += "[ERR] The check could not be completed: " + ex.Message + Environment.NewLine;
        }

        IsBusy = false;
        CanCancel = false;

        if (report != null)
        {
            ApplyConclusion(report);
            ActivityLog.Record(PaneTitle, SummariseForLog(report), OutcomeFor(report));
        }
        else
        {
            // Checks that never reported are marked as not checked.
            Steps.AbandonRemaining("Not checked");
        }

        NotifyCommands();
    }

    private void ApplyConclusion(BootConfigReport report)
    {
        Verdict = report.Verdict;
        ConclusionHeadline = report.Headline;
        ConclusionDetail = report.Detail;
        HasConclusion = true;
        // A recreate is not recommended while disk encryption is what blocks the startup.
        RecreateRecommended = report.NeedsRecreate && !report.IsEncryptionBlocking;
    }

    /// <summary>
    /// Healthy with TotalChecks 6 gives "All 6 startup checks passed". NotRun and any unlisted
    /// verdict fall to the default text.
    /// </summary>
    private static string SummariseForLog(BootConfigReport report) => report.Verdict switch
    {
        BootVerdict.Healthy => $"All {report.TotalChecks} startup checks passed",
        BootVerdict.Advisory => $"Startup settings fine, {report.WarningCount} advisory",
        BootVerdict.RecreateRecommended => $"{report.ProblemCount} startup problem(s) found",
        BootVerdict.Inconclusive => $"{report.UnknownCount} check(s) could not be read",
        _ => "Startup settings checked",
    };

    /// <summary>
    /// <see cref="ActivityOutcome.Warning"/> rather than <c>Failed</c>: the check itself
    /// succeeded and found a problem, which is what it is for.
    /// </summary>
    private static ActivityOutcome OutcomeFor(BootConfigReport report) => report.Verdict switch
    {
        BootVerdict.Healthy => ActivityOutcome.Success,
        BootVerdict.Advisory => ActivityOutcome.Success,
        BootVerdict.RecreateRecommended => ActivityOutcome.Warning,
        _ => ActivityOutcome.Warning,
    };

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RebuildBcdAsync()
    {
        // Declining returns before any state changes, so IsBusy and the commands stay as they
        // were.
        if (!Confirm())
            return;

        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        OutputText = string.Empty;
        NotifyCommands();

        var result = await _service.RebuildBcdAsync(_cts.Token);

        IsBusy = false;
        CanCancel = false;

        // Both the success text and the failure text are passed along with the result. An exit
        // code of 5 reads "Recreating startup settings failed (exit 5)".
        ActivityLog.Record(
            PaneTitle,
            "Startup settings recreated",
            $"Recreating startup settings failed (exit {result.ExitCode})",
            result);

        OutputText += result.Success
            ? "[RESULT] Startup settings recreated." + Environment.NewLine
            : "[RESULT] Not completed: " + result.Message + Environment.NewLine;
        // On failure the conclusion from the last check is left in place.
        if (result.Success)
        {
            // The problem is repaired, but whether that is enough depends on why the boot
            // configuration broke — so re-check rather than declare victory.
            HasConclusion = true;
            Verdict = BootVerdict.Advisory;
            ConclusionHeadline = "Startup settings were recreated";
            ConclusionDetail = "Run the check again to confirm the result, and restart this PC when you can.";
            RecreateRecommended = false;
        }

        NotifyCommands();
    }

    private static bool Confirm()
    {
        // No is the default result, so dismissing the dialog or pressing Enter does not start a
        // rewrite.
        var answer = MessageBox.Show(
            "Recreate this PC's startup settings?\n\n"
            + "This rewrites the entries Windows starts from. It cannot be undone, and you should "
            + "be ready to restart afterwards.\n\n"
            + "If you are not sure this is needed, run the check first — it will tell you.",
            "Recreate startup settings",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // This skips a null source, when nothing has run yet, and repeated clicks, so the message
        // is appended only once.
        if (_cts is { IsCancellationRequested: false })
        {
            _cts.Cancel();
            OutputText += "[INFO] Operation canceled by user." + Environment.NewLine;
        }
    }

    private void NotifyCommands()
    {
        CheckBootConfigCommand.NotifyCanExecuteChanged();
        RebuildBcdCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The two predicates are complementary: run is enabled exactly when cancel is not.
    /// </summary>
    private bool CanRun() => !IsBusy;
    private bool CanCancelOperation() => IsBusy;
}
