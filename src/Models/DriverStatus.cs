namespace WinRepairSuite.Models;

/// <summary>How a third-party driver package looks: fine, unsigned, or older than three years.</summary>
public enum DriverStatus
{
    OK,
    Unsigned,
    Outdated,
}
