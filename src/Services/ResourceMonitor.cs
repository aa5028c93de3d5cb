using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Live CPU, memory, system drive and network readings. CPU and network are rates since the
/// previous sample, so the first sample only primes them and leaves them negative.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ResourceMonitor : IResourceMonitor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    // The previous readings; the meter timer and a full refresh can sample at the same time.
    private readonly object _gate = new();
    private long _idle, _cpuTotal, _received, _sent, _stamp;
    private bool _cpuPrimed, _networkPrimed;

    public Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken)
        => Task.Run(Sample, cancellationToken);

    /// <summary>Physical memory in bytes; false when Windows could not report it.</summary>
    internal static bool TryReadMemory(out ulong total, out ulong available)
    {
        total = available = 0;
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try
        {
            if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return false;
        }
        catch
        {
            return false; // kernel32 is missing off Windows
        }
        (total, available) = (status.TotalPhys, status.AvailPhys);
        return true;
    }

    /// <summary>The drive Windows runs from; throws when it cannot be determined.</summary>
    internal static DriveInfo SystemDrive() => new(Path.GetPathRoot(Environment.SystemDirectory)!);

    private ResourceSnapshot Sample()
    {
        var s = new ResourceSnapshot();
        lock (_gate)
        {
            SampleCpu(s);
            SampleNetwork(s);
        }

        if (TryReadMemory(out var total, out var available))
        {
            s.MemoryTotalBytes = (long)total;
            s.MemoryUsedBytes = (long)(total - available);
            s.MemoryPercent = 100.0 * s.MemoryUsedBytes / s.MemoryTotalBytes;
        }

        SampleDisk(s);
        return s;
    }

    /// <summary>The system drive's reading; DiskPercent stays negative when it cannot be read.</summary>
    internal static void SampleDisk(ResourceSnapshot s)
    {
        try
        {
            var drive = SystemDrive();
            s.DiskLabel = drive.Name.TrimEnd(Path.DirectorySeparatorChar);
            s.DiskTotalBytes = drive.TotalSize;
            s.DiskUsedBytes = drive.TotalSize - drive.TotalFreeSpace;
            if (s.DiskTotalBytes > 0) s.DiskPercent = 100.0 * s.DiskUsedBytes / s.DiskTotalBytes;
        }
        catch
        {
            // DiskPercent stays negative: the drive could not be read.
        }
    }

    private void SampleCpu(ResourceSnapshot s)
    {
        try
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user))
                throw new InvalidOperationException();
            // Kernel time includes idle time, so kernel + user is all the time that passed.
            var total = kernel + user;
            if (_cpuPrimed && total > _cpuTotal)
                s.CpuPercent = Math.Clamp(100.0 * (1 - (double)(idle - _idle) / (total - _cpuTotal)), 0, 100);
            (_idle, _cpuTotal, _cpuPrimed) = (idle, total, true);
        }
        catch
        {
            s.CpuUnavailable = true;
        }
    }

    private void SampleNetwork(ResourceSnapshot s)
    {
        try
        {
            long received = 0, sent = 0;
            var any = false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var stats = nic.GetIPStatistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
                any = true;
            }

            var now = Stopwatch.GetTimestamp();
            if (!any)
            {
                s.NetworkUnavailable = true;
                _networkPrimed = false;
                return;
            }

            var seconds = Stopwatch.GetElapsedTime(_stamp, now).TotalSeconds;
            if (_networkPrimed && seconds > 0)
            {
                // Bytes to megabits; an adapter dropping out can make the totals fall, read as 0.
                s.NetworkDownMbps = Math.Max(0, received - _received) * 8 / seconds / 1_000_000;
                s.NetworkUpMbps = Math.Max(0, sent - _sent) * 8 / seconds / 1_000_000;
            }
            (_received, _sent, _stamp, _networkPrimed) = (received, sent, now, true);
        }
        catch
        {
            s.NetworkUnavailable = true;
        }
    }
}
