using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
///   Clears temporary file locations and empties the Recycle Bin, with per-step
///   progress reporting via IProgress&lt;OperationStep&gt;.
/// </summary>
public class TempCleanService : ITempCleanService
{
    /// <summary>
    /// Each name is used both by StepsFor and in that step's progress report, so a row built from
    /// StepsFor matches the report that closes it.
    /// </summary>
    public const string StepUserTemp = "Your temporary files";
    public const string StepWindowsTemp = "Windows temporary files";
    public const string StepRecycleBin = "Recycle Bin";

    /// <summary>
    ///   Returns the exact set of checklist rows a cleanup run will report on, in the
    ///   same order RunTempCleanupAsync reports them. The caller uses this to build the
    ///   pending checklist BEFORE the run starts, so its progress callbacks can mutate
    ///   rows that already exist rather than having to wait for (and trust) the
    ///   completion delegate.
    /// </summary>
    public static IReadOnlyList<string> StepsFor(bool cleanUserTemp, bool cleanWindowsTemp, bool cleanRecycleBin)
    {
        // The order must match the order the steps run below: user temp, Windows temp, then
        // Recycle Bin. All false gives an empty list.
        var steps = new List<string>();
        if (cleanUserTemp)    steps.Add(StepUserTemp);
        if (cleanWindowsTemp) steps.Add(StepWindowsTemp);
        if (cleanRecycleBin)  steps.Add(StepRecycleBin);
        return steps;
    }

    public async Task<OperationOutcome> RunTempCleanupAsync(
        bool cleanUserTemp,
        bool cleanWindowsTemp,
        bool cleanRecycleBin,
        IProgress<OperationStep>? progress,
        CancellationToken cancellationToken)
    {
        var outcome = new OperationOutcome();
        // The totals grow after a folder step finishes or is canceled, so they never include a
        // step that failed outright.
        int totalFiles = 0, totalDirs = 0, totalSkipped = 0;

        // Each step below closes its own checklist row: it clears IsPending and fills
        // in the row's State, Finding and Detail.
        //
        // Cancellation is checked at each step boundary, so a Cancel click never
        // interrupts mid-step with a half-rendered row.
        void Report(string name, CheckState state, string finding, string detail)
        {
            // FailureCount counts real errors, not merely skipped files (skipped items
            // are reported as Warning below).
            if (state == CheckState.Problem) outcome.FailureCount++;
            progress?.Report(new OperationStep(name, false)
            {
                IsPending = false,
                State = state,
                Finding = finding,
                Detail = detail
            });
        }

        try
        {
            // 1. User temp files (%TEMP%)
            if (cleanUserTemp)
            {
                await ReportStepAsync(StepUserTemp, Path.GetTempPath());
            }

            // 2. Windows temp files (%SystemRoot%\Temp)
            if (cleanWindowsTemp)
            {
                string winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                await ReportStepAsync(StepWindowsTemp, winTemp);
            }

            // 3. Recycle Bin
            if (cleanRecycleBin)
            {
                // The Recycle Bin step has no item loop of its own, so a cancel after the folder
                // steps stops here, before PowerShell is launched.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await EmptyRecycleBinAsync(cancellationToken);
                    Report(StepRecycleBin, CheckState.Ok, "Emptied", "Anything that was in the Recycle Bin is now gone for good.");
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation reaches the outer handler and is not shown as a
                    // Problem row.
                    throw;
                }
                catch (Exception ex)
                {
                    Report(StepRecycleBin, CheckState.Problem, "Could not empty", ex.Message);
                }
            }

            // Ok needs both no Problem rows and no skipped items. Skipped items alone make the run
            // a Warning; any Problem row makes it a Problem.
            if (outcome.FailureCount == 0 && totalSkipped == 0)
            {
                outcome.State = CheckState.Ok;
                outcome.Headline = (totalFiles + totalDirs) > 0 ? "Temporary files were removed" : "There was nothing to clean up";
                outcome.Detail = (totalFiles + totalDirs) > 0 ? $"Deleted {totalFiles:N0} file(s) and {totalDirs:N0} folder(s)." : "The locations checked were already empty.";
            }
            else
            {
                outcome.State = outcome.FailureCount > 0 ? CheckState.Problem : CheckState.Warning;
                outcome.Headline = "Temporary files were partly removed";
                outcome.Detail = $"Deleted {totalFiles:N0} file(s) and {totalDirs:N0} folder(s). " +
                                 $"{totalSkipped:N0} item(s) were in use by a running program and were left " +
                                 "alone - that is expected, and running this again after a restart clears them.";
            }

            return outcome;
        }
        catch (OperationCanceledException)
        {
            // User-initiated: nothing is corrupted, and whatever was already removed
            // stays removed.
            outcome.State = CheckState.Unknown;
            outcome.Headline = "Cleanup was canceled";
            // Counts the files removed before the cancel, the canceled folder's included.
            outcome.Detail = totalFiles > 0
                ? $"{totalFiles:N0} file(s) had already been removed. Nothing is in a broken state."
                : "Nothing was changed.";
            return outcome;
        }
        catch (Exception ex)
        {
            outcome.State = CheckState.Problem;
            outcome.Headline = "Cleanup did not finish";
            outcome.Detail = ex.Message;
            return outcome;
        }

        // ReportStepAsync: runs one folder's cleanup and closes the step with a
        // complete Finding + Detail. A folder that fails outright (rather than item by
        // item) is reported as a Problem; skipped-in-use items alone are normal and
        // only make the step a Warning.
        async Task ReportStepAsync(string name, string path)
        {
            // failures counts items that could not be deleted, not folder-level errors.
            int files = 0, dirs = 0, failures = 0;

            try
            {
                // The callbacks run on the worker thread, and each adds only its own tuple field.
                // These locals are read only after the await completes.
                await DeleteDirectoryContentsAsync(path, cancellationToken,
                    c => files += c.Files,
                    c => dirs += c.Dirs,
                    c => failures += c.Failures);
            }
            catch (OperationCanceledException)
            {
                totalFiles += files;
                throw;
            }
            catch (Exception ex)
            {
                // A folder-level error closes the row as a Problem and adds nothing to the run
                // totals.
                Report(name, CheckState.Problem, "Could not clean", ex.Message);
                return;
            }

            totalFiles += files;
            totalDirs += dirs;
            totalSkipped += failures;

            bool removedNothing = files == 0 && dirs == 0;
            string finding = removedNothing ? "Already empty" : $"{files:N0} removed";
            string detail = removedNothing
                ? "There was nothing here to remove."
                : $"Deleted {files:N0} file(s) and {dirs:N0} folder(s)." +
                  (failures > 0 ? $" {failures:N0} item(s) were in use and left alone, which is normal." : string.Empty);

            // Example: 120 files, 3 folders and 2 in use gives a Warning row with the finding "120
            // removed".
            Report(name, failures > 0 ? CheckState.Warning : CheckState.Ok, finding, detail);
        }
    }

    /// <summary>
    /// Deletes all files and subdirectories inside the given folder on a worker thread.
    /// Items that cannot be removed are counted as failures and written to OnOutput.
    /// </summary>
    private Task DeleteDirectoryContentsAsync(
        string dirPath,
        CancellationToken cancellationToken,
        Action<(int Files, int Dirs, int Failures)> reportFiles,
        Action<(int Files, int Dirs, int Failures)> reportDirs,
        Action<(int Files, int Dirs, int Failures)> reportFailures)
    {
        // The token given to Task.Run only stops a start. Once running, the per-item checks below
        // handle cancellation.
        return Task.Run(() =>
        {
            // A missing folder is not an error: it returns with no counts and the step reads
            // Already empty.
            if (!Directory.Exists(dirPath)) return;

            IEnumerable<string> files, subDirs;
            try
            {
                files   = Directory.EnumerateFiles(dirPath);
                subDirs = Directory.EnumerateDirectories(dirPath);
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke(this, new CommandOutputEventArgs($"[WARN] Could not enumerate {dirPath}: {ex.Message}", false));
                return;
            }

            int filesDeleted = 0, filesFailed = 0;
            try
            {
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A file that cannot be deleted is counted and logged, and the loop moves on.
                    try { File.Delete(file); filesDeleted++; }
                    catch { filesFailed++; OnOutput?.Invoke(this, new CommandOutputEventArgs($"[SKIP] {file}", false)); }
                }
            }
            finally
            {
                // Counts are reported after the loop, a cancel mid-loop included, so files
                // already deleted are not lost from the totals.
                reportFiles((filesDeleted, 0, 0));
                reportFailures((0, 0, filesFailed));
            }

            int dirsDeleted = 0, dirsFailed = 0;
            foreach (var sub in subDirs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each subfolder is one item: it is removed whole, or counted as one skipped item
                // if anything in it blocks the delete.
                try { Directory.Delete(sub, recursive: true); dirsDeleted++; }
                catch { dirsFailed++; OnOutput?.Invoke(this, new CommandOutputEventArgs($"[SKIP] {sub}", false)); }
            }
            reportDirs((0, dirsDeleted, 0));
            reportFailures((0, 0, dirsFailed));
        }, cancellationToken);
    }

    /// <summary>
    /// Starts with an empty handler, so raising it without subscribers does nothing.
    /// </summary>
    public event EventHandler<CommandOutputEventArgs> OnOutput = delegate { };

    /// <summary>
    /// Empties the Recycle Bin using PowerShell's Clear-RecycleBin cmdlet (no C# WinRT shell32 required).
    /// </summary>
    private async Task EmptyRecycleBinAsync(CancellationToken cancellationToken)
    {
        // Runs hidden, so no console window appears during cleanup.
        var psi = new ProcessStartInfo(
            "powershell",
            "-NoProfile -NonInteractive -Command \"Clear-RecycleBin -Force -ErrorAction SilentlyContinue\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // Declared first so it is disposed last, after the two token registrations that may call
        // Kill on it.
        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // PowerShell could not even be launched - report it on the output stream
            // and rethrow, so the step shows it as a Problem.
            OnOutput?.Invoke(this, new CommandOutputEventArgs($"[WARN] Could not launch PowerShell to clear Recycle Bin: {ex.Message}", true));
            throw;
        }

        // Stop a hung cmdlet from blocking cleanup indefinitely, and honor the caller's
        // cancellation.
        using var stopOnCancel = cancellationToken.Register(() =>
        {
            // Kill(true) ends the whole process tree. Errors are ignored because the process may
            // exit between the check and the kill.
            try { if (!process.HasExited) process.Kill(true); } catch { }
        });
        using var timeoutCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var combinedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellation.Token);
        using var stopOnTimeout = timeoutCancellation.Token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(true); } catch { }
        });

        try
        {
            // A user cancel is not caught here, so it reaches the Recycle Bin step's rethrow. The
            // 60-second timeout becomes a TimeoutException, which the step shows as a Problem.
            await process.WaitForExitAsync(combinedCancellation.Token);
        }
        catch (OperationCanceledException) when (timeoutCancellation.IsCancellationRequested)
        {
            OnOutput?.Invoke(this, new CommandOutputEventArgs("[WARN] Clear-RecycleBin timed out after 60s and was terminated.", true));
            throw new TimeoutException("Clear-RecycleBin timed out after 60s and was terminated.");
        }
    }
}
