namespace WinRepairSuite.Services;

/// <summary>
/// Restores the Windows Firewall to its default rules.
/// </summary>
public interface IFirewallResetService
{
    /// <summary>Returns the text the reset printed.</summary>
    Task<string> ResetFirewallAsync();
}
