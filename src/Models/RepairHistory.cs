namespace WinRepairSuite.Models;

/// <summary>Counts of the recorded runs by outcome, with the latest dates.</summary>
public class RepairHistory
{
    public int Total { get; set; }

    /// <summary>True when the log is full, so older runs may have been dropped from Total.</summary>
    public bool IsCapped { get; set; }

    public int Successful { get; set; }
    public int Warnings { get; set; }
    public int Failed { get; set; }
    public int Canceled { get; set; }

    public DateTime? LastActivityUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }

    public bool HasAny => Total > 0;

    /// <summary>"Never" when there is no date, else the activity list's own phrasing.</summary>
    public static string WhenText(DateTime? utc)
        => utc is { } value ? new ActivityEntry { TimestampUtc = value }.WhenText : "Never";
}
