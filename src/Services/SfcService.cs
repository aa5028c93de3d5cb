using System.Text;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Runs the System File Checker (<c>sfc /scannow</c>). Output lines are raised live through
/// OnOutput and the optional progress reporter; cancellation kills sfc and throws.
/// </summary>
public class SfcService : ISfcService
{
    public event EventHandler<CommandOutputEventArgs>? OnOutput;

    public async Task<OperationResult> RunScannowAsync(CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        // sfc writes UTF-16 when its output is redirected.
        var run = await ProcessRunner.RunAsync("sfc", "/scannow", (line, isError) =>
        {
            // sfc prints blank lines between its progress updates.
            if (string.IsNullOrWhiteSpace(line)) return;
            OnOutput?.Invoke(this, new CommandOutputEventArgs(line, isError));
            progress?.Report(isError ? $"[ERR] {line}" : line);
        }, cancellationToken, Encoding.Unicode);
        if (!run.Started) OnOutput?.Invoke(this, new CommandOutputEventArgs(run.Output, true));
        return new OperationResult(run.ExitCode == 0, run.ExitCode, run.Output);
    }
}
