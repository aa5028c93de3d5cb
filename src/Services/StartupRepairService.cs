using System.IO;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Looks for what most often stops Windows starting, and applies the one fix for each finding.
/// </summary>
public class StartupRepairService : IStartupRepairService
{
    public event EventHandler<CommandOutputEventArgs>? OnOutput;

    public async Task<StartupRepairReport> ScanAsync(CancellationToken cancellationToken)
    {
        var report = new StartupRepairReport();
        void Add(string name, CheckState state, string finding, string detail,
            StartupRemedy remedy = StartupRemedy.None, string label = "")
            => report.Checks.Add(new StartupCheck
            {
                Name = name, State = state, Finding = finding, Detail = detail, Remedy = remedy, RemedyLabel = label
            });

        const string Recovery = "Recovery environment";
        var reagent = await Run("reagentc", "/info", cancellationToken);
        var status = reagent.Started && reagent.ExitCode == 0
            ? reagent.Output.Split('\n').FirstOrDefault(l => l.Contains("Windows RE status", StringComparison.OrdinalIgnoreCase))
            : null;
        if (status?.Contains("Enabled", StringComparison.OrdinalIgnoreCase) == true)
            Add(Recovery, CheckState.Ok, "On", "Windows can repair itself if this PC fails to start.");
        else if (status?.Contains("Disabled", StringComparison.OrdinalIgnoreCase) == true)
            Add(Recovery, CheckState.Warning, "Off", "If this PC fails to start, Windows has no recovery menu to repair it from.",
                StartupRemedy.EnableRecoveryEnvironment, "Turn recovery back on");
        else
            Add(Recovery, CheckState.Unknown, "Could not be read", "reagentc did not report the recovery environment's status.");

        const string Update = "Part-applied update";
        var windows = BootRepairService.WindowsFolder;
        if (windows.Length == 0)
            Add(Update, CheckState.Unknown, "Not checked", "The Windows folder could not be found.");
        else if (File.Exists(Path.Combine(windows, "WinSxS", "pending.xml")))
            Add(Update, CheckState.Problem, "Stuck half-installed", "An update is waiting to finish, which can make startup loop on \"Undoing changes\".",
                StartupRemedy.RevertPendingUpdates, "Roll back the update");
        else
            Add(Update, CheckState.Ok, "None", "No update is waiting to finish.");

        const string Encryption = "Drive encryption";
        switch (await Task.Run(DriveEncryption.Check, cancellationToken))
        {
            case EncryptionState.On:
                report.IsEncryptionActive = true;
                Add(Encryption, CheckState.Warning, "On", "Boot repairs will ask for the 48-digit recovery key unless encryption is paused first.",
                    StartupRemedy.SuspendEncryptionForRestart, "Pause encryption for one restart");
                break;
            case EncryptionState.Off:
                Add(Encryption, CheckState.Ok, "Off", "Boot repairs will not ask for a recovery key.");
                break;
            default:
                Add(Encryption, CheckState.Unknown, "Could not be read", "Whether this drive is encrypted could not be found out.");
                break;
        }

        const string BootFiles = "Boot files";
        var entry = BootRepairService.ReadEntry(await Run("bcdedit", "/enum {current}", cancellationToken));
        var loader = entry == null ? null : BootRepairService.LoaderFile(entry);
        if (entry == null)
            Add(BootFiles, CheckState.Problem, "Could not be read", "bcdedit could not read the startup settings.",
                StartupRemedy.RebuildBootFiles, "Recreate startup files");
        else if (windows.Length == 0)
            Add(BootFiles, CheckState.Unknown, "Not checked", "The Windows folder could not be found, so the loader could not be checked.");
        else if (loader != null && File.Exists(loader))
            Add(BootFiles, CheckState.Ok, "Present", "The startup settings can be read and the Windows loader is in place.");
        else
            Add(BootFiles, CheckState.Problem, "Loader missing", "The Windows loader the startup settings point at is missing.",
                StartupRemedy.RebuildBootFiles, "Recreate startup files");

        report.Summary = report.ProblemCount == 0
            ? "No startup problems found"
            : $"{report.ProblemCount} problem(s) could stop this PC starting";
        return report;
    }

    public async Task<OperationResult> ApplyAsync(StartupRemedy remedy, CancellationToken cancellationToken)
    {
        var (tool, arguments, done) = remedy switch
        {
            StartupRemedy.EnableRecoveryEnvironment => ("reagentc", "/enable", "The recovery environment is on."),
            StartupRemedy.RevertPendingUpdates => ("dism", "/online /cleanup-image /revertpendingactions",
                "The part-applied update was rolled back. Restart this PC to finish."),
            StartupRemedy.SuspendEncryptionForRestart => ("manage-bde", $"-protectors -disable {DriveEncryption.SystemDrive} -rebootcount 1",
                "Encryption is paused until the next restart."),
            StartupRemedy.RebuildBootFiles => ("bcdboot", BootRepairService.WindowsFolder, "The startup files were recreated."),
            StartupRemedy.RestartToRecovery => ("reagentc", "/boottore", "The next restart will open the recovery menu."),
            _ => (null, "", ""),
        };
        if (tool == null)
            return new OperationResult(false, -1, "There is no fix to apply.");
        return BootRepairService.ResultOf(await Run(tool, arguments, cancellationToken), done);
    }

    private Task<ToolRun> Run(string tool, string arguments, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(tool, arguments, (line, isError) => OnOutput?.Invoke(this, new CommandOutputEventArgs(line, isError)), cancellationToken);
}
