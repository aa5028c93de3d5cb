using System.Diagnostics;
using System.Text;

namespace WinRepairSuite.Services;

/// <summary>What one run of a Windows tool produced.</summary>
/// <param name="Started">False when the tool could not be started at all.</param>
/// <param name="ExitCode">The tool's exit code; -1 when it never started.</param>
/// <param name="Output">Every line it printed, stderr lines prefixed with "[ERR] ".</param>
internal sealed record ToolRun(bool Started, int ExitCode, string Output);

/// <summary>
/// Runs a Windows tool the way DismService runs DISM: both streams redirected and read line by
/// line, each line handed to <c>onLine</c> as it arrives, cancellation killing the process and
/// reaching the caller as an OperationCanceledException.
/// </summary>
internal static class ProcessRunner
{
    public static async Task<ToolRun> RunAsync(
        string fileName,
        string arguments,
        Action<string, bool>? onLine,
        CancellationToken cancellationToken,
        Encoding? encoding = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding ?? Encoding.UTF8,
            StandardErrorEncoding = encoding ?? Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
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

        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();
        var fullOutput = new StringBuilder();
        var gate = new object();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                outputTcs.TrySetResult(true);
                return;
            }
            lock (gate) fullOutput.AppendLine(e.Data);
            onLine?.Invoke(e.Data, false);
        };

        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                errorTcs.TrySetResult(true);
                return;
            }
            lock (gate) fullOutput.AppendLine($"[ERR] {e.Data}");
            onLine?.Invoke(e.Data, true);
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new ToolRun(false, -1, $"Failed to start {fileName}: {ex.Message}");
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await Task.Run(() => process.WaitForExit(), cancellationToken);
        // The process can exit before its last buffered lines arrive.
        await Task.WhenAll(outputTcs.Task, errorTcs.Task);
        cancellationToken.ThrowIfCancellationRequested();
        return new ToolRun(true, process.ExitCode, fullOutput.ToString());
    }
}
