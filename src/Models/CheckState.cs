namespace WinRepairSuite.Models;

/// <summary>
/// The verdict of one check or operation. Unknown is the first member, so a default value reads
/// as Unknown.
/// </summary>
public enum CheckState
{
    Unknown,
    Ok,
    Warning,
    Problem,
}
