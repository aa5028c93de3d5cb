namespace WinRepairSuite.Models;

/// <summary>The single fix that Startup Repair can apply for a finding.</summary>
public enum StartupRemedy
{
    None,
    EnableRecoveryEnvironment,
    RevertPendingUpdates,
    SuspendEncryptionForRestart,
    RebuildBootFiles,
    RestartToRecovery,
}

/// <summary>One checked item on the Startup Repair page, with its fix where one exists.</summary>
public class StartupCheck
{
    public string Name { get; set; } = string.Empty;
    public CheckState State { get; set; }
    public string Finding { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;

    public StartupRemedy Remedy { get; set; }
    /// <summary>The fix button's text.</summary>
    public string RemedyLabel { get; set; } = string.Empty;
    public bool HasRemedy => Remedy != StartupRemedy.None;
}

/// <summary>The finished startup scan.</summary>
public class StartupRepairReport
{
    public List<StartupCheck> Checks { get; } = new();
    public string Summary { get; set; } = string.Empty;
    public bool IsEncryptionActive { get; set; }
    public int ProblemCount => Checks.Count(c => c.State == CheckState.Problem);
}
