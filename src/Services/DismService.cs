/*
 * Runs dism.exe against the running Windows image, either scanning or restoring it, and returns
 * the exit code and collected output as an OperationResult. Both public methods delegate to one
 * private runner. The runner streams every stdout and stderr line live through OnOutput and the
 * optional progress reporter, and also collects each line.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

public class DismService : IDismService
{
    /// <summary>
    /// Starts with a no-op handler so raising the event never needs a subscriber.
    /// </summary>
    public event EventHandler<CommandOutputEventArgs> OnOutput = (_, _) => { };

    public async Task<OperationResult> RunCheckHealthAsync(CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        return await RunDismCommandAsync("/Online /Cleanup-Image /ScanHealth", cancellationToken, progress);
    }

    public Task<OperationResult> RunRestoreHealthAsync(CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        return RunDismCommandAsync("/Online /Cleanup-Image /RestoreHealth", cancellationToken, progress);
    }

    private async Task<OperationResult> RunDismCommandAsync(string arguments, CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        var startInfo = new ProcessStartInfo("dism.exe", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Canceling kills dism if it is still running; exceptions from the check or Kill are
        // swallowed so the callback cannot throw.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
                // ignore
            }
        });

        // Each completes when its stream's handler sees null, the end-of-stream signal.
        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();
        var fullOutput = new StringBuilder();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                outputTcs.TrySetResult(true);
            }
            else
            {
                // Locked because stdout and stderr callbacks may run concurrently and share this
                // builder.
                lock (fullOutput) fullOutput.AppendLine(e.Data);
                OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, false));
                progress?.Report(e.Data);
            }
        };

        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                errorTcs.TrySetResult(true);
            }
            else
            {
                // Error lines are prefixed [ERR] in the collected text and progress, while the
                // event gets the raw line with its error flag set.
                lock (fullOutput) fullOutput.AppendLine($"[ERR] {e.Data}");
                OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, true));
                progress?.Report($"[ERR] {e.Data}");
            }
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new OperationResult(false, -1, $"Failed to start DISM: {ex.Message}");
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // The token stops this only if it is already canceled when Task.Run is called; a later
            // cancel ends WaitForExit through the Kill registration.
            await Task.Run(() => process.WaitForExit(), cancellationToken);
            await Task.WhenAll(outputTcs.Task, errorTcs.Task);
            // Checked after both streams drain, so a canceled run throws
            // OperationCanceledException to the caller instead of returning the killed process's
            // exit code.
            cancellationToken.ThrowIfCancellationRequested();
            var exitCode = process.ExitCode;
            var success = exitCode == 0;
            return new OperationResult(success, exitCode, fullOutput.ToString());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }
}
