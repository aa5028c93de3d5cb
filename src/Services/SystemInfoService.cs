/*
 * Builds a snapshot of the machine on a thread-pool task: the machine name, the runtime and the
 * uptime first, then WMI queries for the operating system, processor and memory, and last the
 * fixed drives that are ready. Each WMI loop reads only its first result object, so a query that
 * returns nothing leaves those fields at their defaults. The cancellation token only stops the
 * task if it is canceled before the task starts; the queries themselves never check it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

// Implementation of ISystemInfoService
[SupportedOSPlatform("windows")]
public class SystemInfoService : ISystemInfoService
{
    public Task<SystemInfoModel> GetSystemInfoAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var info = new SystemInfoModel
            {
                ComputerName = Environment.MachineName,
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                SystemUptime = TimeSpan.FromMilliseconds(Environment.TickCount64) // OS uptime
            };

            // 1. Operating System
            using (var searcher = new ManagementObjectSearcher("SELECT Caption, BuildNumber, Version FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject os in searcher.Get())
                {
                    info.OsName = os["Caption"]?.ToString()?.Trim() ?? "Unknown";
                    info.OsBuild = $"Build {os["BuildNumber"]} (Version {os["Version"]})";
                    break;
                }
            }

            // 2. Processor
            using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
            {
                foreach (ManagementObject cpu in searcher.Get())
                {
                    info.CpuName = cpu["Name"]?.ToString()?.Trim() ?? "Unknown";
                    // CpuCores receives the logical processor count, so a 4-core, 8-thread CPU
                    // reports 8; a missing value converts to 0.
                    info.CpuCores = Convert.ToInt32(cpu["NumberOfLogicalProcessors"]);
                    break;
                }
            }

            // 3. RAM
            using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject mem in searcher.Get())
                {
                    long totalMemKb = Convert.ToInt64(mem["TotalVisibleMemorySize"]);
                    long freeMemKb = Convert.ToInt64(mem["FreePhysicalMemory"]);
                    
                    // WMI gives these sizes in kilobytes, hence the factor of 1024: 16,777,216 KB
                    // becomes 17,179,869,184 bytes.
                    info.TotalRamBytes = totalMemKb * 1024;
                    info.AvailableRamBytes = freeMemKb * 1024;
                    long usedKb = totalMemKb - freeMemKb;
                    // The used share is (total - free) / total: 16,000,000 KB total with 4,000,000
                    // free gives 75. A zero total yields 0 rather than dividing by zero.
                    info.RamUsagePercent = totalMemKb > 0 ? ((double)usedKb / totalMemKb) * 100 : 0;
                    break;
                }
            }

            // 4. Storage Drives
            info.Drives = new List<DriveInfoModel>();
            foreach (var di in DriveInfo.GetDrives())
            {
                // A drive that is not ready throws when its size is read, so those drives are
                // skipped.
                if (di.DriveType == DriveType.Fixed && di.IsReady)
                {
                    long usedBytes = di.TotalSize - di.TotalFreeSpace;
                    // A blank volume label falls back to "Local Disk".
                    info.Drives.Add(new DriveInfoModel
                    {
                        Name = di.Name,
                        Label = string.IsNullOrEmpty(di.VolumeLabel) ? "Local Disk" : di.VolumeLabel,
                        TotalBytes = di.TotalSize,
                        FreeBytes = di.TotalFreeSpace,
                        UsagePercent = di.TotalSize > 0 ? ((double)usedBytes / di.TotalSize) * 100 : 0,
                        DriveFormat = di.DriveFormat
                    });
                }
            }

            return info;
        }, cancellationToken);
    }
}
