namespace WinRepairSuite.Models;

public enum RecommendationSeverity
{
    Warning,
    High,
    Critical,
}

/// <summary>A "Needs attention" card, built from a measured problem.</summary>
public class Recommendation
{
    public RecommendationSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    /// <summary>A pane label to open, or a shell URI (ms-settings:, windowsdefender://).</summary>
    public string ActionTarget { get; set; } = string.Empty;
}
