namespace WinRepairSuite.Models;

/// <summary>One fixed drive in the system snapshot.</summary>
public class DriveInfoModel
{
    /// <summary>The root, e.g. "C:\".</summary>
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public double UsagePercent { get; set; }
    public string DriveFormat { get; set; } = string.Empty;
}
