namespace WinRepairSuite.Services;

/// <summary>BitLocker protection of the system drive.</summary>
public enum EncryptionState
{
    Off,
    On,
    Unknown,
}
