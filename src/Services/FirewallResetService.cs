namespace WinRepairSuite.Services;

/// <summary>
/// Restores the Windows Firewall to its default rules with <c>netsh advfirewall reset</c>.
/// </summary>
public class FirewallResetService : IFirewallResetService
{
    public async Task<string> ResetFirewallAsync()
    {
        var run = await ProcessRunner.RunAsync("netsh", "advfirewall reset", null, CancellationToken.None);
        // Each output line already ends with a newline, so the exit code gets a line of its own.
        return run.Started && run.ExitCode != 0
            ? $"{run.Output}netsh exited with code {run.ExitCode}"
            : run.Output;
    }
}
