/*
 * Protection status values; Unknown comes first, so it is the default value.
 */
namespace WinRepairSuite.Services;

public enum ProtectionState
{
    Unknown,
    Good,
    Poor,
    NotMonitored,
    Snoozed,
}
