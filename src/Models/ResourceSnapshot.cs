namespace WinRepairSuite.Models;

/// <summary>
/// One live reading of the resource meters. A negative value means "not measured yet"; the
/// Unavailable flags, or a negative memory or disk percent, mean it could not be measured.
/// </summary>
public class ResourceSnapshot
{
    public double CpuPercent { get; set; } = -1;
    public bool CpuUnavailable { get; set; }

    public double MemoryPercent { get; set; } = -1;
    public long MemoryUsedBytes { get; set; }
    public long MemoryTotalBytes { get; set; }

    public double DiskPercent { get; set; } = -1;
    public long DiskUsedBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    public string DiskLabel { get; set; } = string.Empty;

    public bool NetworkUnavailable { get; set; }
    public double NetworkDownMbps { get; set; } = -1;
    public double NetworkUpMbps { get; set; } = -1;
}
