/*
 * Runs the Windows chkdsk tool on a drive and streams each output line to subscribers through
 * OnOutput, flagged as error output or not. RunChkdskNowAsync and RunBadSectorScanAsync follow one
 * flow. Each normalizes the drive letter and compares it with the volume holding the system
 * directory. A match is handed to ScheduleChkdskOnRebootAsync instead of being run. Otherwise
 * chkdsk starts with redirected streams, and the method waits for exit and for both streams to
 * drain, then maps the exit code to an OperationResult. Scheduling edits the BootExecute
 * multi-string value in the registry so a check runs at next boot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

public class ChkdskService : IChkdskService
{
    /// <summary>
    /// Starts with an empty handler, so raising the event with no subscribers does nothing.
    /// </summary>
    public event EventHandler<CommandOutputEventArgs> OnOutput = delegate { };

    /// <summary>
    /// Fixes errors with chkdsk /F /X /V, or schedules a boot-time check for the system volume. A
    /// failed start, a cancellation and an exit code other than 0 or 1 all come back as
    /// unsuccessful results, not exceptions.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task<OperationResult> RunChkdskNowAsync(
        string drive,
        CancellationToken cancellationToken)
    {
        // Trailing backslashes and then colons are stripped, so "C", "C:" and "C:\" all become
        // "C", and the arguments below add one colon back.
        string driveNoColon = drive.TrimEnd('\\').TrimEnd(':');
        // Derives the system letter the same way: a system directory of C:\Windows\System32 gives
        // root C:\ and then C. The ordinal case-insensitive compare below therefore also matches
        // "c".
        string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!
                                .TrimEnd(Path.DirectorySeparatorChar).TrimEnd(':');

        if (string.Equals(driveNoColon, systemDrive, StringComparison.OrdinalIgnoreCase))
        {
            OnOutput?.Invoke(this, new CommandOutputEventArgs(
                $"[INFO] Detected system volume ({driveNoColon}:). Drive is being used; scheduling on reboot to perform bad‐cluster check.", false));

            // A successful result here means only that the boot entry exists, not that any scan
            // ran.
            return await ScheduleChkdskOnRebootAsync(driveNoColon);
        }

        // Use /F /X /V to fix errors on the volume
        string args = $"{driveNoColon}: /F /X /V";
        // UseShellExecute must be false for redirection, which lets each line be read as UTF-8 and
        // forwarded through OnOutput.
        var psi = new ProcessStartInfo("chkdsk", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Exceptions are swallowed because the process may exit between the HasExited check and
        // Kill. The registration is declared after the process, so it is disposed first.
        using var cancelReg = cancellationToken.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        });

        // Each source completes when its stream delivers a null line, which marks end of stream.
        // Awaiting both later keeps any line from being raised after the result is returned.
        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) outputTcs.TrySetResult(true);
            else OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, false));
        };
        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null) errorTcs.TrySetResult(true);
            else OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, true));
        };

        try { process.Start(); }
        catch (Exception ex)
        {
            return new OperationResult(false, -1, $"Failed to start CHKDSK: {ex.Message}");
        }

        // Asynchronous reading may only begin after Start has succeeded.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // The token passed to Task.Run only prevents the wait from starting if cancellation
            // has already happened. Once the wait is running, only the kill ends it.
            await Task.Run(() => process.WaitForExit(), cancellationToken);
            // The kill on cancel lets WaitForExit return normally, so the cancel is read here.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            return new OperationResult(false, -1, "[INFO] CHKDSK canceled by user.");
        }

        await Task.WhenAll(outputTcs.Task, errorTcs.Task);

        int code = process.ExitCode;
        // Exit codes 0 and 1 both count as success. Any other code, for example 3, gives success
        // false with that code kept in the result.
        bool success = code == 0 || code == 1;
        string msg = success
            ? $"CHKDSK completed with exit code {code}."
            : $"CHKDSK failed with exit code {code}.";

        return new OperationResult(success, code, msg);
    }

    /// <summary>
    /// Same flow as RunChkdskNowAsync but with /R for a bad-sector pass. A system volume goes to
    /// the same reboot schedule, whose entry also carries /r.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task<OperationResult> RunBadSectorScanAsync(
        string drive,
        CancellationToken cancellationToken)
    {
        string driveNoColon = drive.TrimEnd('\\').TrimEnd(':');
        string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!
                                .TrimEnd(Path.DirectorySeparatorChar).TrimEnd(':');

        if (string.Equals(driveNoColon, systemDrive, StringComparison.OrdinalIgnoreCase))
        {
            OnOutput?.Invoke(this, new CommandOutputEventArgs(
                $"[INFO] System volume ({driveNoColon}:) is locked. Scheduling deep scan (/R) on next reboot.", false));

            return await ScheduleChkdskOnRebootAsync(driveNoColon);
        }

        // Announced before starting because the /R pass can run long with little output.
        OnOutput?.Invoke(this, new CommandOutputEventArgs(
            $"[INFO] Starting deep scan with bad sector check on {driveNoColon}: — this may take a long time.", false));

        // Use /R /X /V for bad sector scan
        string args = $"{driveNoColon}: /R /X /V";
        var psi = new ProcessStartInfo("chkdsk", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        using var cancelReg = cancellationToken.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        });

        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) outputTcs.TrySetResult(true);
            else OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, false));
        };
        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null) errorTcs.TrySetResult(true);
            else OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, true));
        };

        try { process.Start(); }
        catch (Exception ex)
        {
            return new OperationResult(false, -1, $"Failed to start CHKDSK /R: {ex.Message}");
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await Task.Run(() => process.WaitForExit(), cancellationToken);
            // The kill on cancel lets WaitForExit return normally, so the cancel is read here.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            return new OperationResult(false, -1, "[INFO] Deep scan canceled by user.");
        }

        await Task.WhenAll(outputTcs.Task, errorTcs.Task);

        int code = process.ExitCode;
        // Uses the same success rule as the quick scan.
        bool success = code == 0 || code == 1;
        string msg = success
            ? $"Deep scan (bad sectors) completed with exit code {code}."
            : $"Deep scan (bad sectors) failed with exit code {code}.";

        return new OperationResult(success, code, msg);
    }

    /// <summary>
    /// Adds an autochk /r entry for the drive to BootExecute under Session Manager. The method does
    /// no asynchronous work and wraps every outcome in an already completed task.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public Task<OperationResult> ScheduleChkdskOnRebootAsync(
    string drive)
    {
        string driveLetter = drive.TrimEnd('\\').TrimEnd(':');

        try
        {
            // Write to BootExecute registry key: insert "autocheck autochk /r \??\X:" at front
            using var key = Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", true);

            if (key == null)
            {
                return Task.FromResult(new OperationResult(false, -1,
                    @"Could not open registry key HKLM\SYSTEM\CurrentControlSet\Control\Session Manager"));
            }

            // Any value other than a string array, including a missing one, is replaced by the
            // single default entry, which is then kept behind the new one.
            object current = key.GetValue("BootExecute");
            string[] existing;
            if (current is string[] arr)
            {
                existing = arr;
            }
            else
            {
                // Default value if not present
                existing = new[] { "autocheck autochk *" };
            }

            // Compose new entry
            string newEntry = $"autocheck autochk /r \\??\\{driveLetter}:";
            bool alreadyScheduled = false;
            foreach (var item in existing)
            {
                // Matches the "/r \??\X:" fragment inside any entry, ignoring case, so calls for
                // "c" and then "C:" write only one entry.
                if (item.IndexOf($"/r \\??\\{driveLetter}:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    alreadyScheduled = true;
                    break;
                }
            }

            if (!alreadyScheduled)
            {
                // prepend new entry
                var list = new string[existing.Length + 1];
                // The new entry goes first and existing entries follow in their original order.
                // For example, ["autocheck autochk *"] becomes ["autocheck autochk /r \??\C:",
                // "autocheck autochk *"].
                list[0] = newEntry;
                Array.Copy(existing, 0, list, 1, existing.Length);
                key.SetValue("BootExecute", list, RegistryValueKind.MultiString);
            }
            // Reported as scheduled whether the entry was just written or was already present.
            OnOutput?.Invoke(this, new CommandOutputEventArgs(
                $"[INFO] Scheduled CHKDSK on {driveLetter}: at next reboot.", false));
            return Task.FromResult(new OperationResult(true, 0, $"Scheduled CHKDSK on {driveLetter}:"));
        }
        catch (UnauthorizedAccessException)
        {
            // Opening the key for writing or setting the value throws this when the process lacks
            // rights to the key.
            return Task.FromResult(new OperationResult(
                false, -1, "Access denied: Registry write requires administrator privileges."));
        }
        catch (System.Security.SecurityException)
        {
            return Task.FromResult(new OperationResult(
                false, -1, "Security error: Unable to modify registry for CHKDSK scheduling."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new OperationResult(false, -1,
                $"Failed to schedule CHKDSK: {ex.Message}"));
        }
    }
}
