using System.Text.RegularExpressions;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Sets each chosen Windows service back to automatic start and restarts it with sc.exe.
/// </summary>
public class ServicesRepairService : IServicesRepairService
{
    // sc's exit code when the service is already running.
    private const int AlreadyRunning = 1056;

    // How often, and how many times at most, sc query is asked whether a stopping service has stopped.
    private static readonly TimeSpan StopPollInterval = TimeSpan.FromMilliseconds(500);
    private const int StopPollLimit = 60;

    public event EventHandler<CommandOutputEventArgs>? OnOutput;

    public async Task<OperationResult> RepairServicesAsync(
        bool repairPrintSpooler,
        bool repairWindowsAudio,
        bool repairWindowsSearch,
        bool repairSysMain,
        CancellationToken cancellationToken)
    {
        var chosen = new List<string>();
        if (repairPrintSpooler) chosen.Add("Spooler");
        if (repairWindowsAudio) chosen.Add("Audiosrv");
        if (repairWindowsSearch) chosen.Add("WSearch");
        if (repairSysMain) chosen.Add("SysMain");
        if (chosen.Count == 0) return new OperationResult(false, -1, "No services were selected.");

        int running = 0;
        int exitCode = 0;
        try
        {
            foreach (string name in chosen)
            {
                await ScAsync($"config {name} start= auto", cancellationToken);
                // A stop that fails because the service was not running is fine.
                await ScAsync($"stop {name}", cancellationToken);
                await WaitUntilStoppedAsync(name, cancellationToken);
                var start = await ScAsync($"start {name}", cancellationToken);
                if (start.ExitCode is 0 or AlreadyRunning) running++;
                else exitCode = start.ExitCode;
            }
        }
        catch (OperationCanceledException)
        {
            return new OperationResult(false, -1,
                $"Services repair canceled after {running} of {chosen.Count} services were running again.");
        }
        return new OperationResult(running == chosen.Count, exitCode,
            $"{running} of {chosen.Count} services running again");
    }

    /// <summary>
    /// sc stop returns while the service is still stopping, and a start sent then is lost, so this
    /// waits until sc query reports STATE 1 (STOPPED). The state is matched by number, as its name
    /// is translated. A query that reports no state ends the wait.
    /// </summary>
    private async Task WaitUntilStoppedAsync(string name, CancellationToken cancellationToken)
    {
        for (int i = 0; i < StopPollLimit; i++)
        {
            var query = await ScAsync($"query {name}", cancellationToken);
            var state = Regex.Match(query.Output, @"STATE\s*:\s*(\d+)");
            if (!state.Success || state.Groups[1].Value == "1") return;
            await Task.Delay(StopPollInterval, cancellationToken);
        }
    }

    private async Task<ToolRun> ScAsync(string arguments, CancellationToken cancellationToken)
    {
        var run = await ProcessRunner.RunAsync("sc", arguments,
            (line, isError) => OnOutput?.Invoke(this, new CommandOutputEventArgs(line, isError)), cancellationToken);
        if (!run.Started) OnOutput?.Invoke(this, new CommandOutputEventArgs(run.Output, true));
        return run;
    }
}
