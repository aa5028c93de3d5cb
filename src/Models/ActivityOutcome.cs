namespace WinRepairSuite.Models;

/// <summary>How one recorded run turned out.</summary>
public enum ActivityOutcome
{
    Success,
    Warning,
    Failed,
    Canceled,
}
