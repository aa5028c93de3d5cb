using System;
using System.IO;
using System.Management;
using System.Runtime.Versioning;

namespace WinRepairSuite.Services;

/// <summary>
/// Detects whether the Windows system drive is BitLocker-protected via the
/// MicrosoftVolumeEncryption WMI namespace.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DriveEncryption
{
    /// <summary>Drive letter of the system drive, e.g. "C:".</summary>
    public static string SystemDrive
        => Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd(Path.DirectorySeparatorChar) ?? @"C:";

    /// <summary>Returns the BitLocker protection state for the system drive.</summary>
    public static EncryptionState Check()
    {
        // The expected form is a letter and colon, such as "C:". This matches the
        // Win32_EncryptableVolume DriveLetter format.
        var systemDrive = SystemDrive;
        try
        {
            var scope = new ManagementScope(@"\\.\root\cimv2\security\MicrosoftVolumeEncryption");
            scope.Connect();
            var query = new ObjectQuery("SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume");
            using var searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject volume in searcher.Get())
            {
                // Volumes without a letter become an empty string and never match the system
                // drive.
                var letter = volume["DriveLetter"]?.ToString() ?? string.Empty;
                if (!letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A null status counts as 0 (Off). Any value other than 0 or 1 is reported as
                // Unknown.
                var status = Convert.ToInt32(volume["ProtectionStatus"] ?? 0);
                return status switch
                {
                    0 => EncryptionState.Off,
                    1 => EncryptionState.On,
                    _ => EncryptionState.Unknown
                };
            }

            // Namespace present but no encryptable volume for the system drive.
            return EncryptionState.Off;
        }
        catch
        {
            // Namespace missing (Home editions) or WMI unavailable.
            return EncryptionState.Unknown;
        }
    }

    /// <summary>True unless protection is known to be off, so bcdedit changes must be refused.</summary>
    public static bool BlocksBootChanges(EncryptionState state) => state != EncryptionState.Off;
}
