namespace WinRepairSuite.Models;

/// <summary>What a secure wipe of the chosen paths would do, worked out without changing anything.</summary>
public class WipePreview
{
    /// <summary>Paths refused, each with the reason that completes "refused because ...".</summary>
    public List<(string Path, string Reason)> Blocked { get; } = new();
    public List<string> SkippedLinks { get; } = new();
    public List<string> Inaccessible { get; } = new();
    public List<string> Missing { get; } = new();

    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public int StreamCount { get; set; }

    public List<ShadowCopyInfo> ShadowCopies { get; } = new();
    public bool ShadowCheckFailed { get; set; }

    /// <summary>Whether anything would be wiped at all.</summary>
    public bool HasWork => FileCount > 0;
    public bool HasShadowCopies => ShadowCopies.Count > 0;
}
