namespace WinRepairSuite.Models;

/// <summary>A one-off snapshot of this machine's specs.</summary>
public class SystemInfoModel
{
    public string ComputerName { get; set; } = string.Empty;
    public string DotNetVersion { get; set; } = string.Empty;
    public TimeSpan SystemUptime { get; set; }
    public string OsName { get; set; } = string.Empty;
    public string OsBuild { get; set; } = string.Empty;
    public string CpuName { get; set; } = string.Empty;
    public int CpuCores { get; set; }
    public long TotalRamBytes { get; set; }
    public long AvailableRamBytes { get; set; }
    public double RamUsagePercent { get; set; }
    public List<DriveInfoModel> Drives { get; set; } = new();
}
