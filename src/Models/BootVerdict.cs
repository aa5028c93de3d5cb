namespace WinRepairSuite.Models;

/// <summary>The overall conclusion of the boot configuration check.</summary>
public enum BootVerdict
{
    NotRun,
    Healthy,
    Advisory,
    RecreateRecommended,
    Inconclusive,
}
