using System.IO;
using System.Management;
using System.Runtime.Versioning;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Lists and removes restore points (volume shadow copies) through WMI.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShadowCopyService : IShadowCopyService
{
    public ShadowCopyScan FindForPaths(IEnumerable<string> paths)
    {
        var scan = new ShadowCopyScan();
        try
        {
            // "C:\Users\x.txt" lives on "C:".
            var drives = paths.Select(p => Path.GetPathRoot(Path.GetFullPath(p))?.TrimEnd('\\') ?? string.Empty)
                              .Where(d => d.Length > 0)
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (drives.Count == 0) return scan;

            // Shadow copies name their volume by its \\?\Volume{GUID}\ path; Win32_Volume maps it to a letter.
            var letters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var volumes = new ManagementObjectSearcher("SELECT DeviceID, DriveLetter FROM Win32_Volume"))
                foreach (ManagementObject volume in volumes.Get())
                    if (volume["DeviceID"] is string id)
                        letters[id] = volume["DriveLetter"] as string ?? string.Empty;

            using var searcher = new ManagementObjectSearcher("SELECT ID, VolumeName FROM Win32_ShadowCopy");
            foreach (ManagementObject copy in searcher.Get())
            {
                var volumeName = copy["VolumeName"]?.ToString() ?? string.Empty;
                var letter = letters.GetValueOrDefault(volumeName, string.Empty);
                if (drives.Contains(letter))
                    scan.Copies.Add(new ShadowCopyInfo { Id = copy["ID"]?.ToString() ?? string.Empty, DriveLetter = letter, VolumeName = volumeName });
            }
        }
        catch
        {
            scan.CheckFailed = true;
        }
        return scan;
    }

    public ShadowDeleteResult DeleteAll(IEnumerable<ShadowCopyInfo> copies)
    {
        var result = new ShadowDeleteResult();
        ManagementScope scope;
        try
        {
            scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }

        foreach (var copy in copies)
        {
            try
            {
                using var shadow = new ManagementObject(scope, new ManagementPath($"Win32_ShadowCopy.ID='{copy.Id}'"), null);
                shadow.Delete();
                result.Deleted++;
            }
            catch
            {
                result.Failed++;
            }
        }
        return result;
    }
}
