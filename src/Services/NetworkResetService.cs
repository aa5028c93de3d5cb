using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Runs the network recovery steps in StepNames order, reporting each one as it ends.
/// </summary>
public class NetworkResetService : INetworkResetService
{
    private const string StepDns     = "Flush the DNS cache";
    private const string StepRenew   = "Renew the IP address";
    private const string StepWinsock = "Reset Winsock";
    private const string StepTcpIp   = "Reset TCP/IP";

    public IReadOnlyList<string> StepNames { get; } =
        new[] { StepDns, StepRenew, StepWinsock, StepTcpIp };

    public async Task<OperationOutcome> RunFixAsync(IProgress<OperationStep> progress, CancellationToken cancellationToken)
    {
        OperationOutcome outcome = new();
        await Step(StepDns, "Flushed", "Old name lookups were cleared.", ("ipconfig", "/flushdns"));
        await Step(StepRenew, "Renewed", "The network handed out a fresh address.",
            ("ipconfig", "/release"), ("ipconfig", "/renew"));
        // Both resets take effect only after a restart.
        if (await Step(StepWinsock, "Reset", "Applied at the next restart.", ("netsh", "winsock reset")))
            outcome.RestartRequired = true;
        if (await Step(StepTcpIp, "Reset", "Applied at the next restart.", ("netsh", "int ip reset")))
            outcome.RestartRequired = true;

        string restart = outcome.RestartRequired ? " Restart your PC to finish." : "";
        if (outcome.FailureCount == 0)
        {
            outcome.State = CheckState.Ok;
            outcome.Headline = "Network connection reset";
            outcome.Detail = "All steps finished." + restart;
        }
        else
        {
            outcome.State = CheckState.Problem;
            outcome.Headline = "Network reset incomplete";
            outcome.Detail = $"{outcome.FailureCount} of {StepNames.Count} steps failed; each row shows why." + restart;
        }
        return outcome;

        // Runs every command of one step; the step fails when any of them fails.
        async Task<bool> Step(string name, string finding, string detail, params (string Tool, string Args)[] commands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? failure = null;
            foreach (var (tool, args) in commands)
            {
                var run = await ProcessRunner.RunAsync(tool, args, null, cancellationToken);
                if (run.ExitCode == 0) continue;
                string said = run.Output.Replace("[ERR] ", "").Trim();
                failure ??= said.Length > 0 ? said : $"{tool} {args} exited with code {run.ExitCode}";
            }
            if (failure != null) outcome.FailureCount++;
            progress?.Report(new OperationStep(name, false)
            {
                State = failure == null ? CheckState.Ok : CheckState.Problem,
                Finding = failure == null ? finding : "Failed",
                Detail = failure ?? detail
            });
            return failure == null;
        }
    }
}
