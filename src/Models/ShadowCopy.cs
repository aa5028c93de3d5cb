namespace WinRepairSuite.Models;

/// <summary>One restore point (volume shadow copy).</summary>
public class ShadowCopyInfo
{
    /// <summary>The shadow copy's ID, which deletion needs.</summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>e.g. "C:"; empty when the volume has no letter.</summary>
    public string DriveLetter { get; set; } = string.Empty;
    public string VolumeName { get; set; } = string.Empty;
}

/// <summary>The restore points found on the volumes of some paths.</summary>
public class ShadowCopyScan
{
    public List<ShadowCopyInfo> Copies { get; } = new();
    /// <summary>True when the restore points could not be listed.</summary>
    public bool CheckFailed { get; set; }
}

/// <summary>How a removal of restore points went.</summary>
public class ShadowDeleteResult
{
    public int Deleted { get; set; }
    public int Failed { get; set; }
    /// <summary>Set when the shadow copy store could not be reached at all.</summary>
    public string? Error { get; set; }
}
