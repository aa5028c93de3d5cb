/*
 * Lets the user gather files and folders, preview what a multi-pass wipe would destroy, confirm it
 * in a modal window and then run it through ISecureDeleteService. Targets accumulate in
 * SelectedPaths from the browse dialogs without exact duplicates. RunSecureDeleteAsync snapshots
 * them and calls PreviewAsync, then either reports why nothing will happen or asks ConfirmWipe.
 * After confirmation it optionally removes shadow copies and finally calls SecureDeleteAsync with
 * the chosen pass count. Lines raised through OnOutput and the view model's own status lines share
 * one OutputBuffer that feeds OutputText, and each run gets a new CancellationTokenSource that
 * CancelOperation signals.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.Views;

namespace WinRepairSuite.ViewModels;

/// <summary>
/// SecureDeleteViewModel
///
/// Orchestrates the secure-delete flow. The wipe is never run without first
/// previewing exactly what it would destroy and asking for explicit
/// confirmation in a modal dialog.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class SecureDeleteViewModel : ObservableObject
{
    const string PaneTitle = "Secure Delete";

    readonly ISecureDeleteService _secureDeleteService;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string outputText = string.Empty;
    [ObservableProperty] private bool canCancel;
    /// <summary>
    /// Indexes both PassOptions and PassCounts; the default of 1 selects the 3-pass scheme.
    /// </summary>
    [ObservableProperty] private int selectedPassIndex = 1;
    [ObservableProperty] private string selectedPath = string.Empty;
    readonly OutputBuffer _output;
    CancellationTokenSource? _cts;

    public ObservableCollection<string> SelectedPaths { get; } = new();

    public string[] PassOptions { get; } =
    {
        "1 pass — random (fastest)",
        "3 pass — zeros, ones, random",
        "7 pass — DoD 5220.22-M",
        "35 pass — random throughout (slowest)",
    };

    /// <summary>
    /// Matched to PassOptions by position, so the two arrays must stay the same length and order.
    /// </summary>
    public int[] PassCounts { get; } = { 1, 3, 7, 35 };

    /// <summary>
    /// Clamped so an out-of-range index, such as -1 when a list has no selection, falls back to the
    /// nearest end: -1 gives 1 pass and 7 gives 35.
    /// </summary>
    int SelectedPasses => PassCounts[Math.Clamp(SelectedPassIndex, 0, PassCounts.Length - 1)];
    string SelectedSchemeLabel => PassOptions[Math.Clamp(SelectedPassIndex, 0, PassOptions.Length - 1)];

    public SecureDeleteViewModel(ISecureDeleteService secureDeleteService)
    {
        _secureDeleteService = secureDeleteService ?? throw new ArgumentNullException(nameof(secureDeleteService));
        // Every line the service raises lands in the shared buffer, whichever stage produced it.
        _secureDeleteService.OnOutput += OnServiceOutput;

        // The buffer writes its text back into OutputText through this callback.
        _output = new OutputBuffer(text => OutputText = text, 100, 2000000);
    }

    void OnServiceOutput(object? sender, CommandOutputEventArgs e)
    {
        var prefix = e.IsError ? "[ERR] " : "";
        _output.Append(prefix + e.Line + Environment.NewLine);
    }

    [RelayCommand]
    private void BrowseFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Files to Securely Delete",
            Multiselect = true,
            Filter = "All Files (*.*)|*.*",
        };

        if (dialog.ShowDialog() == true)
        {
            foreach (var path in dialog.FileNames)
            {
                // Contains compares strings exactly, so the same path differing only in letter
                // case is added twice.
                if (!SelectedPaths.Contains(path))
                    SelectedPaths.Add(path);
            }
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select Folder to Securely Delete",
            ShowNewFolderButton = false,
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            if (!SelectedPaths.Contains(dialog.SelectedPath))
                SelectedPaths.Add(dialog.SelectedPath);
        }
    }

    [RelayCommand]
    private void RemovePath(string? path)
    {
        if (path != null) SelectedPaths.Remove(path);
    }

    [RelayCommand]
    private void ClearPaths()
    {
        SelectedPaths.Clear();
    }

    [RelayCommand]
    private async Task RunSecureDeleteAsync()
    {
        // This check happens before a CancellationTokenSource is created or IsBusy is set, so an
        // empty run only writes a warning.
        if (SelectedPaths.Count == 0)
        {
            _output.Append(
                $"[WARN] No files or folders selected. Use Browse to add targets.{Environment.NewLine}");
            return;
        }

        _cts = new CancellationTokenSource();
        IsBusy = true;
        CanCancel = true;
        _output.Clear();

        try
        {
            // The snapshot is taken once, so preview, confirmation and wipe all act on the same
            // list even if SelectedPaths is edited while awaiting.
            var paths = SelectedPaths.ToArray();
            var passes = SelectedPasses;

            // Preview first. This never alters anything.
            _output.Append($"[INFO] Checking what would be destroyed...{Environment.NewLine}");
            var preview = await _secureDeleteService.PreviewAsync(paths, _cts.Token);
            _output.Flush();

            if (!preview.HasWork)
            {
                ReportNothingToDo(preview);
                // Returning from inside try still runs finally, which clears IsBusy and CanCancel.
                return;
            }

            // Everything that is going to happen is spelled out here, including
            // the irreversible removal of shadow copies that is easy to forget
            // about later. Nothing is touched until the user confirms.
            if (!ConfirmWipe(preview, paths, out bool removeShadowCopies))
            {
                _output.Append($"[INFO] Canceled — nothing was changed.{Environment.NewLine}");
                _output.Flush();
                return;
            }

            // Both conditions are needed, because the checkbox value alone does not mean the
            // preview found any copies.
            if (removeShadowCopies && preview.HasShadowCopies)
            {
                // Runs on a worker thread because the call is synchronous; the token only prevents
                // it from starting if cancellation came first.
                var shadowResult = await Task.Run(
                    () => _secureDeleteService.RemoveShadowCopies(preview.ShadowCopies),
                    _cts.Token);
                _output.Flush();

                // A failed shadow-copy removal is reported but does not stop the file wipe.
                if (!shadowResult.Success)
                    _output.Append($"[WARN] Continuing with the wipe anyway.{Environment.NewLine}");
            }

            var result = await _secureDeleteService.SecureDeleteAsync(paths, passes, _cts.Token);
            _output.Flush();

            _output.Append($"[RESULT] {result.Message}{Environment.NewLine}");
            _output.Flush();
            ActivityLog.Record(PaneTitle, result.Message, result.Message, result);

            // Targets are cleared only on success, so a failed wipe leaves them listed for another
            // attempt.
            if (result.Success)
                SelectedPaths.Clear();
        }
        catch (OperationCanceledException)
        {
            _output.Append($"[INFO] Canceled.{Environment.NewLine}");
            _output.Flush();
            ActivityLog.Canceled(PaneTitle, "Secure delete canceled");
        }
        catch (Exception ex)
        {
            _output.Append($"[ERR] Secure delete failed: {ex.Message}{Environment.NewLine}");
            _output.Flush();
            ActivityLog.Record(PaneTitle, $"Secure delete failed: {ex.Message}", ActivityOutcome.Failed);
        }
        finally
        {
            IsBusy = false;
            CanCancel = false;
        }
    }

    /// <summary>
    /// Explain why nothing will be wiped rather than popping a confirmation box
    /// that attests to a destructive action that was never going to happen. That
    /// would be a strange thing to agree to.
    /// </summary>
    void ReportNothingToDo(WipePreview preview)
    {
        // Blocked, link and missing targets each get their own line explaining why they were left
        // out.
        foreach (var (path, reason) in preview.Blocked)
            _output.Append($"[BLOCKED] {path} — refused because {reason}.{Environment.NewLine}");

        foreach (var path in preview.SkippedLinks)
            _output.Append($"[SKIP] {path} — this is a link; it is not followed.{Environment.NewLine}");

        foreach (var path in preview.Missing)
            _output.Append($"[WARN] Path not found: {path}{Environment.NewLine}");

        _output.Append($"[RESULT] Nothing to wipe. No data was changed.{Environment.NewLine}");
        _output.Flush();
    }

    /// <summary>
    /// Asks the user to confirm, in terms of the specific targets, in a modal
    /// dialog owned by the main window.
    /// </summary>
    bool ConfirmWipe(WipePreview preview, string[] paths, out bool removeShadowCopies)
    {
        var window = new ConfirmWipeWindow(preview, paths, SelectedSchemeLabel);

        var main = System.Windows.Application.Current?.MainWindow;
        // WPF rejects a window as its own owner, so the reference check is needed; if there is no
        // main window, the dialog simply has no owner.
        if (main is not null && !ReferenceEquals(main, window))
            window.Owner = main;

        var confirmed = window.ShowDialog() == true;
        // Forced to false when the dialog is declined, so a ticked box on a canceled dialog cannot
        // trigger removal.
        removeShadowCopies = confirmed && window.RemoveShadowCopies;
        return confirmed;
    }

    [RelayCommand]
    private void CancelOperation()
    {
        // The message is written only for the first request; further presses are ignored once
        // cancellation is pending.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            _cts.Cancel();
            _output.Append($"[INFO] Secure delete cancellation requested...{Environment.NewLine}");
        }
    }
}
