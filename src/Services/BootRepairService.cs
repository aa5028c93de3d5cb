using System.IO;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Reads the boot manager and current Windows entries with bcdedit, checks them and the loader
/// file, and recreates the startup settings with bcdboot when asked.
/// </summary>
public class BootRepairService : IBootRepairService
{
    private const string CheckEncryption = "Drive encryption";
    private const string CheckBootManager = "Boot manager";
    private const string CheckEntry = "Windows start entry";
    private const string CheckDrives = "Windows drive";
    private const string CheckLoader = "Windows loader";

    public event EventHandler<CommandOutputEventArgs>? OnOutput;

    public IReadOnlyList<string> CheckNames { get; } =
        new[] { CheckEncryption, CheckBootManager, CheckEntry, CheckDrives, CheckLoader };

    /// <summary>Empty where there is no Windows folder (as on Linux).</summary>
    internal static string WindowsFolder => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public async Task<BootConfigReport> ScanAsync(IProgress<OperationStep> progress, CancellationToken cancellationToken)
    {
        var report = new BootConfigReport();
        void Step(string name, CheckState state, string finding, string detail)
        {
            var step = new OperationStep(name, false) { State = state, Finding = finding, Detail = detail };
            report.Checks.Add(step);
            progress?.Report(step);
        }

        var encryption = await Task.Run(DriveEncryption.Check, cancellationToken);
        if (encryption == EncryptionState.Off)
            Step(CheckEncryption, CheckState.Ok, "Off", "Startup settings can be recreated if needed.");
        else
            Step(CheckEncryption, CheckState.Warning, encryption == EncryptionState.On ? "On" : "Could not be confirmed",
                "Recreating startup settings stays refused until BitLocker is known to be off, or the next start could ask for the recovery key.");

        // With BitLocker on, it is taken as what kept bcdedit from reading the store.
        string Unreadable(ToolRun run)
        {
            if (encryption == EncryptionState.On)
            {
                report.IsEncryptionBlocking = true;
                return "BitLocker kept the startup settings from being read.";
            }
            return run.Started
                ? $"bcdedit could not read the startup settings (exit code {run.ExitCode}). Run this app as administrator and check again."
                : "bcdedit could not be started.";
        }

        var bootmgrRun = await Run("bcdedit", "/enum {bootmgr}", cancellationToken);
        var bootmgr = ReadEntry(bootmgrRun);
        if (bootmgr == null)
            Step(CheckBootManager, CheckState.Unknown, "Could not be read", Unreadable(bootmgrRun));
        else if (!bootmgr.ContainsKey("identifier"))
            Step(CheckBootManager, CheckState.Problem, "Missing", "There is no boot manager entry, so the PC has nothing to start from.");
        else
            DeviceStep(CheckBootManager, bootmgr, "device");

        var currentRun = await Run("bcdedit", "/enum {current}", cancellationToken);
        var current = ReadEntry(currentRun);
        if (current == null)
        {
            var why = Unreadable(currentRun);
            foreach (var name in new[] { CheckEntry, CheckDrives, CheckLoader })
                Step(name, CheckState.Unknown, "Could not be read", why);
        }
        else if (!current.ContainsKey("identifier"))
        {
            Step(CheckEntry, CheckState.Problem, "Missing", "There is no entry for this copy of Windows.");
            Step(CheckDrives, CheckState.Unknown, "Not checked", "There is no entry to check.");
            Step(CheckLoader, CheckState.Unknown, "Not checked", "There is no entry to check.");
        }
        else
        {
            Step(CheckEntry, CheckState.Ok, "Present", "This copy of Windows has its start entry.");
            DeviceStep(CheckDrives, current, "device", "osdevice");
            var loader = LoaderFile(current);
            if (!current.ContainsKey("path"))
                Step(CheckLoader, CheckState.Problem, "Not set", "The entry does not say which loader starts Windows.");
            else if (loader == null)
                Step(CheckLoader, CheckState.Unknown, "Not checked", "The Windows folder could not be found, so the loader file could not be checked.");
            else if (File.Exists(loader))
                Step(CheckLoader, CheckState.Ok, "Present", loader);
            else
                Step(CheckLoader, CheckState.Problem, "Missing", $"The entry points at {loader}, which does not exist.");
        }

        Conclude(report);
        return report;

        // Each listed setting must be present and not "unknown" (what bcdedit shows for a lost partition).
        void DeviceStep(string name, Dictionary<string, string> entry, params string[] keys)
        {
            var bad = keys.FirstOrDefault(k => !entry.TryGetValue(k, out var v) || v.Equals("unknown", StringComparison.OrdinalIgnoreCase));
            if (bad != null)
                Step(name, CheckState.Problem, "Drive not found", $"Its {bad} setting does not point at a drive.");
            else
                Step(name, CheckState.Ok, "Found", string.Join(", ", keys.Select(k => $"{k} {entry[k]}")));
        }
    }

    private static void Conclude(BootConfigReport report)
    {
        if (report.ProblemCount > 0)
        {
            report.Verdict = BootVerdict.RecreateRecommended;
            report.Headline = "The startup settings are damaged";
            report.Detail = $"{report.ProblemCount} check(s) found a problem that can stop Windows starting. Recreating the startup settings should fix it.";
        }
        else if (report.UnknownCount > 0)
        {
            report.Verdict = BootVerdict.Inconclusive;
            report.Headline = report.IsEncryptionBlocking
                ? "BitLocker kept the startup settings from being read"
                : "Some startup settings could not be read";
            report.Detail = report.IsEncryptionBlocking
                ? "That is expected while drive encryption is on and is not a fault. Nothing seen needs recreating."
                : $"{report.UnknownCount} check(s) could not be read, so there is not enough to recommend a repair.";
        }
        else if (report.WarningCount > 0)
        {
            report.Verdict = BootVerdict.Advisory;
            report.Headline = "The startup settings look fine";
            report.Detail = "Nothing needs recreating. See the note(s) above.";
        }
        else
        {
            report.Verdict = BootVerdict.Healthy;
            report.Headline = "The startup settings are healthy";
            report.Detail = "Every check passed. Nothing needs recreating.";
        }
    }

    public async Task<OperationResult> RebuildBcdAsync(CancellationToken cancellationToken)
    {
        if (DriveEncryption.BlocksBootChanges(await Task.Run(DriveEncryption.Check)))
            return new OperationResult(false, -1,
                "Drive encryption is on or could not be confirmed off, so nothing was changed. Pause BitLocker first, then try again.");
        try
        {
            return ResultOf(await Run("bcdboot", WindowsFolder, cancellationToken), "Startup settings recreated.");
        }
        catch (OperationCanceledException)
        {
            return new OperationResult(false, -1, "Canceled before bcdboot finished.");
        }
    }

    private Task<ToolRun> Run(string tool, string arguments, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(tool, arguments, (line, isError) => OnOutput?.Invoke(this, new CommandOutputEventArgs(line, isError)), cancellationToken);

    /// <summary>The "name value" lines of one bcdedit entry; null when bcdedit could not read it.</summary>
    internal static Dictionary<string, string>? ReadEntry(ToolRun run)
    {
        if (!run.Started || run.ExitCode != 0)
            return null;
        var entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in run.Output.Split('\n'))
        {
            var parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
                entry.TryAdd(parts[0], parts[1].Trim());
        }
        return entry;
    }

    /// <summary>The entry's loader path on the Windows drive; null when either is unknown.</summary>
    internal static string? LoaderFile(Dictionary<string, string> entry)
        => WindowsFolder.Length == 0 || !entry.TryGetValue("path", out var path)
            ? null
            : Path.Combine(Path.GetPathRoot(WindowsFolder)!, path.TrimStart('\\'));

    /// <summary>Success from exit code 0, with a plain message either way.</summary>
    internal static OperationResult ResultOf(ToolRun run, string done)
        => new(run.Started && run.ExitCode == 0, run.ExitCode,
            !run.Started ? run.Output : run.ExitCode == 0 ? done : $"The tool ended with exit code {run.ExitCode}.");
}
