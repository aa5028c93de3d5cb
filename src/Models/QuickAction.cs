namespace WinRepairSuite.Models;

/// <summary>A dashboard shortcut to the tool of that label.</summary>
public class QuickAction
{
    public QuickAction(string label, string subtitle)
    {
        Label = label;
        Subtitle = subtitle;
    }

    public string Label { get; }
    public string Subtitle { get; }
}
