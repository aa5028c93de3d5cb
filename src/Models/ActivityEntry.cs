using System;
using Newtonsoft.Json;

namespace WinRepairSuite.Models;

/// <summary>
/// One row in the history: what ran, and how it turned out.
/// </summary>
public class ActivityEntry
{
    /// <summary>
    /// IsIntegrityScan matches four exact operation names, ignoring case. Renaming one of those
    /// operations drops it from that set.
    /// </summary>
    public string Operation { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Stored in UTC and converted to local time only for display.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
    public ActivityOutcome Outcome { get; set; }

    // Display-only glyph; serialized as a stored property, not recomputed.
    // Defaults to the plain app icon.
    public string Glyph { get; set; } = "\uE946";

    // --- Presentation, derived from the stored fields -----------------------
    /// <summary>
    /// When the run happened, phrased the way a person reads it: "Today, 3:14 PM",
    /// "Yesterday, 9:02 PM", "Mon, 9:02 PM", then a plain date for anything older.
    /// </summary>
    [JsonIgnore]
    public string WhenText
    {
        get
        {
            var local = TimestampUtc.ToLocalTime();
            // Counts calendar days, not elapsed hours: 11:50 PM yesterday, seen at 12:10 AM today,
            // reads Yesterday. A future timestamp gives days below zero and reads Today.
            double days = (DateTime.Today - local.Date).TotalDays;
            if (days <= 0) return $"Today, {local:h:mm tt}";
            if (days < 2)  return $"Yesterday, {local:h:mm tt}";
            // Two to six days back shows the weekday, for example Mon.
            if (days < 7)  return $"{local:ddd}, {local:h:mm tt}";
            return $"{local:MMM d}, {local:h:mm tt}";
        }
    }

    /// <summary>The one-word verdict shown on the left edge of the row.</summary>
    [JsonIgnore]
    public string OutcomeText => Outcome switch
    {
        ActivityOutcome.Success => "Success",
        ActivityOutcome.Warning => "Partial",
        ActivityOutcome.Canceled => "Canceled",
        _ => "Failed"
    };

    // Whether this entry was recorded by one of the integrity operations.
    [JsonIgnore]
    public bool IsIntegrityScan => Operation.Equals("Broken Apps", StringComparison.OrdinalIgnoreCase)
                                || Operation.Equals("Sluggish Windows", StringComparison.OrdinalIgnoreCase)
                                || Operation.Equals("File Fix", StringComparison.OrdinalIgnoreCase)
                                || Operation.Equals("System Fix", StringComparison.OrdinalIgnoreCase);
}
