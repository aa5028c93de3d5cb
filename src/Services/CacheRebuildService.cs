/*
 * Clears the Windows icon and thumbnail cache files by stopping the Explorer shell, deleting cache
 * databases under the local application data folder, and starting the shell again.
 * RebuildCacheAsync drives the run and reports one OperationStep per stage through progress. Its
 * local Step helper also counts every non-Ok stage into the outcome's FailureCount. DeleteFiles
 * adds its deleted, skipped and byte counts to running totals through ref parameters. Conclude
 * then turns those totals and FailureCount into the final state and text.
 */
using System.Diagnostics;
using System.IO;
using WinRepairSuite.Models;
namespace WinRepairSuite.Services;
public class CacheRebuildService : ICacheRebuildService
{
    private const string StepClose   = "Close File Explorer";
    private const string StepIcons   = "Icon cache";
    private const string StepThumbs  = "Thumbnail cache";
    private const string StepRestart = "Restart File Explorer";

    /// <summary>
    /// The empty starting handler keeps the event non-null; Emit raises it for informational lines
    /// such as the not-running notice.
    /// </summary>
    public event EventHandler<CommandOutputEventArgs> OnOutput = (_, _) => { };
    /// <summary>
    /// Lists the four step names in the order RebuildCacheAsync reports them; the restart step
    /// comes from the finally block, so it is last whenever it is reported.
    /// </summary>
    public IReadOnlyList<string> StepNames { get; } =
        new[] { StepClose, StepIcons, StepThumbs, StepRestart };
    public async Task<OperationOutcome> RebuildCacheAsync(IProgress<OperationStep> progress, CancellationToken cancellationToken)
    {
        OperationOutcome outcome = new();
        int filesDeleted = 0;
        int skipped = 0;
        long bytesFreed = 0;
        // Set only after taskkill returns, so the finally block restarts the shell only when this
        // run may have stopped it. taskkill is not canceled midway, so it always returns.
        bool explorerStopped = false;
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            // Close the shell — cache files are locked while Explorer holds them.
            try
            {
                // A nonzero exit code is read as Explorer not running rather than as a failure, so
                // the close step still reports Ok.
                int rc = await RunAsync("taskkill", "/f /im explorer.exe", CancellationToken.None);
                explorerStopped = true;
                Step(StepClose, CheckState.Ok, "Closed", "The desktop and taskbar come back at the end of this operation.");
                if (rc != 0) Emit("[INFO] Explorer was not running.");
                // This pause is the first place cancellation can interrupt the run;
                // explorerStopped is already true by then, so the shell still comes back.
                await Task.Delay(800, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Step(StepClose, CheckState.Problem, "Could not close", ex.Message);
                // Only an exception from launching taskkill lands here; no file has been touched
                // yet, and Step has already raised FailureCount, so Conclude reports Warning.
                return Conclude(outcome, filesDeleted, skipped, bytesFreed);
            }
            cancellationToken.ThrowIfCancellationRequested();

            string iconFile = Path.Combine(localAppData, "IconCache.db");
            // A missing icon file counts as neither deleted nor skipped, which yields "Already
            // clear"; a locked one still raises the skipped total that Conclude checks.
            var icons = DeleteFiles(new[] { iconFile }, ref filesDeleted, ref skipped, ref bytesFreed);
            Step(StepIcons, CheckState.Ok, icons.Deleted > 0 ? "Cleared" : "Already clear",
                icons.Deleted > 0
                    ? $"Removed {FormatSize(icons.Bytes)}. Windows rebuilds it on demand."
                    : "No icon cache file was present.");
            cancellationToken.ThrowIfCancellationRequested();

            // Thumbnail cache lives in the Explorer folder as iconcache_/thumbcache_ databases.
            string explorerFolder = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");
            if (Directory.Exists(explorerFolder))
            {
                List<string> targets = new();
                // Both patterns are gathered first so that one DeleteFiles call gives a combined
                // count for the thumbnail step.
                targets.AddRange(Directory.GetFiles(explorerFolder, "iconcache_*.db"));
                targets.AddRange(Directory.GetFiles(explorerFolder, "thumbcache_*.db"));
                // Locked files are expected — deleted + skipped is normal here, not a failure.
                var thumbs = DeleteFiles(targets, ref filesDeleted, ref skipped, ref bytesFreed);
                // For example, 3 locked and 0 deleted reports "In use", while 5 deleted and 2
                // locked reports "5 cleared"; both are Warnings, so Step raises FailureCount.
                if (thumbs.Skipped > 0 && thumbs.Deleted == 0)
                {
                    Step(StepThumbs, CheckState.Warning, "In use",
                        $"{thumbs.Skipped} cache file(s) were locked and left in place.");
                }
                else if (thumbs.Skipped > 0)
                {
                    Step(StepThumbs, CheckState.Warning, $"{thumbs.Deleted} cleared",
                        $"Recovered {FormatSize(thumbs.Bytes)}. {thumbs.Skipped} file(s) were locked and left in place.");
                }
                else
                {
                    Step(StepThumbs, CheckState.Ok, thumbs.Deleted > 0 ? $"{thumbs.Deleted} cleared" : "Already clear",
                        thumbs.Deleted > 0 ? $"Recovered {FormatSize(thumbs.Bytes)}. Previews regenerate as you browse." : "No thumbnail cache files were present.");
                }
            }
            else
            {
                Step(StepThumbs, CheckState.Ok, "Already clear", "This PC has no thumbnail cache folder.");
            }

            return Conclude(outcome, filesDeleted, skipped, bytesFreed);
        }
        catch (OperationCanceledException)
        {
            // filesDeleted holds whatever the ref totals reached before cancellation, which
            // selects between the two messages.
            outcome.State = CheckState.Unknown;
            outcome.Headline = "Cache rebuild was canceled";
            outcome.Detail = filesDeleted > 0
                ? $"{filesDeleted} cache file(s) were already removed before you stopped it. " +
                  "That is harmless — Windows rebuilds them as needed."
                : "Nothing was changed.";
            return outcome;
        }
        catch (Exception ex)
        {
            // Anything truly unexpected lands here instead of escaping the page.
            outcome.State = CheckState.Problem;
            outcome.Headline = "Cache rebuild did not finish";
            outcome.Detail = ex.Message;
            return outcome;
        }
        finally
        {
            // Always bring Explorer back, even when the run was canceled — the user must not be left with no shell.
            if (explorerStopped)
            {
                bool restarted = RestartExplorer();
                // Reported directly rather than through Step, so a failed restart does not change
                // FailureCount or the outcome already chosen.
                progress?.Report(new OperationStep(StepRestart, false)
                {
                    IsPending = false,
                    State = restarted ? CheckState.Ok : CheckState.Problem,
                    Finding = restarted ? "Running" : "Could not start",
                    Detail = restarted ? "The desktop and taskbar are back." : "Open Task Manager, then File ▸ Run new task, and run explorer.exe."
                });
            }
        }

        // Captures outcome and progress from the enclosing method; the FailureCount it raises is
        // what Conclude reads.
        void Step(string name, CheckState state, string finding, string detail = "")
        {
            if (state != CheckState.Ok) outcome.FailureCount++;
            progress?.Report(new OperationStep(name, false)
            {
                IsPending = false,
                State = state,
                Finding = finding,
                Detail = detail
            });
        }
    }
    private static OperationOutcome Conclude(OperationOutcome outcome, int filesDeleted, int skipped, long bytesFreed)
    {
        outcome.BytesFreed = bytesFreed;
        // Ok needs no warned step and no skipped file anywhere; for example, 4 deleted with 0
        // skipped gives "cleared", but 4 deleted with 1 skipped gives "partly cleared".
        if (outcome.FailureCount == 0 && skipped == 0)
        {
            outcome.State = CheckState.Ok;
            outcome.Headline = filesDeleted > 0
                ? "Icon and thumbnail caches were cleared"
                : "The caches were already clear";
            outcome.Detail = filesDeleted > 0
                ? $"Removed {filesDeleted} cache file(s) and recovered {FormatSize(bytesFreed)}. " +
                  "Icons and previews rebuild themselves as you use the PC, so the first few folders you open may draw slightly slower."
                : "There was nothing cached to remove, so nothing changed.";
        }
        else
        {
            outcome.State = CheckState.Warning;
            outcome.Headline = "Caches were partly cleared";
            outcome.Detail = $"Removed {filesDeleted} file(s) and recovered {FormatSize(bytesFreed)}. " +
                $"{skipped} file(s) were still locked by Windows and were left alone — " +
                "running this again after a restart usually clears them.";
        }
        return outcome;
    }

    // Tolerates locked files — they are counted as skipped, not treated as failures.
    private static (int Deleted, int Skipped, long Bytes) DeleteFiles(IEnumerable<string> paths,
        ref int totalDeleted, ref int totalSkipped, ref long totalBytes)
    {
        int deleted = 0;
        int skipped = 0;
        long bytes = 0;
        foreach (string path in paths)
        {
            try
            {
                // A path that no longer exists is passed over without counting it as deleted or
                // skipped.
                if (!File.Exists(path)) continue;
                // The length is read before deletion because the file is gone afterwards; an
                // exception from either call counts the path as skipped.
                long length = new FileInfo(path).Length;
                File.Delete(path);
                deleted++;
                bytes += length;
            }
            catch
            {
                skipped++;
            }
        }
        // The totals are added once after the loop, so the caller gets both this call's counts and
        // the running totals.
        totalDeleted += deleted;
        totalSkipped += skipped;
        totalBytes += bytes;
        return (deleted, skipped, bytes);
    }

    // Starts Explorer without waiting — it is the shell, and the shell is what we just stopped, so awaiting it would block forever.
    private static bool RestartExplorer()
    {
        try
        {
            // Any exception from starting the shell becomes false, so the finally block reports it
            // instead of throwing.
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<int> RunAsync(string exe, string args, CancellationToken cancellationToken)
    {
        // Both streams are redirected and read to the end, and the text is thrown away; only the
        // exit code is used.
        ProcessStartInfo startInfo = new(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using Process? process = Process.Start(startInfo);
        // Process.Start can return null; -1 is then nonzero and is reported as Explorer not
        // running.
        if (process is null) return -1;
        await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    private void Emit(string line) => OnOutput?.Invoke(this, new CommandOutputEventArgs(line));
    private static string FormatSize(long bytes)
    {
        // For example, 1536 bytes gives "1.5 KB", 3145728 gives "3 MB", and zero or negative gives
        // "0 KB".
        if (bytes <= 0) return "0 KB";
        if (bytes >= 1024L * 1024L) return $"{bytes / 1048576.0:0.#} MB";
        return $"{bytes / 1024.0:0.#} KB";
    }
}
