using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Queues Windows Memory Diagnostic for the next restart through the boot manager's one-time
/// boot sequence (bcdedit), cancels it, and reads whether it is queued.
/// </summary>
public class MemoryDiagService : IMemoryDiagService
{
    public async Task<bool?> IsScheduledAsync(CancellationToken cancellationToken)
    {
        var run = await ProcessRunner.RunAsync("bcdedit", "/enum {bootmgr}", null, cancellationToken);
        // bcdedit fails to read the store without administrator rights.
        if (run.ExitCode != 0) return null;
        return run.Output.Split('\n').Any(line =>
            line.TrimStart().StartsWith("bootsequence", StringComparison.OrdinalIgnoreCase)
            && line.Contains("{memdiag}", StringComparison.OrdinalIgnoreCase));
    }

    public Task<OperationOutcome> ScheduleAsync(CancellationToken cancellationToken) =>
        RunAsync("/bootsequence {memdiag}", "Memory test queued",
            "Windows runs the memory test on your next restart, then starts normally.",
            "The memory test could not be scheduled", cancellationToken);

    public Task<OperationOutcome> CancelAsync(CancellationToken cancellationToken) =>
        RunAsync("/deletevalue {bootmgr} bootsequence", "Scheduled memory test canceled",
            "Your PC starts normally on the next restart.",
            "The scheduled memory test could not be canceled", cancellationToken);

    private static async Task<OperationOutcome> RunAsync(string arguments, string okHeadline, string okDetail,
        string failHeadline, CancellationToken cancellationToken)
    {
        var run = await ProcessRunner.RunAsync("bcdedit", arguments, null, cancellationToken);
        if (run.ExitCode == 0)
            return new OperationOutcome { State = CheckState.Ok, Headline = okHeadline, Detail = okDetail };
        string said = run.Output.Replace("[ERR] ", "").Trim();
        return new OperationOutcome
        {
            State = CheckState.Problem,
            Headline = failHeadline,
            Detail = said.Length > 0 ? said : $"bcdedit exited with code {run.ExitCode}"
        };
    }
}
