using System.Text;

namespace WinRepairSuite.Helpers;

/// <summary>
/// The console text of a repair tool page: a header, the tool's lines, a running status line and
/// the final verdict. Every call returns the whole text to show.
/// </summary>
public sealed class RepairConsole
{
    private readonly string _header;
    private readonly string _verb;
    private readonly StringBuilder _lines = new();
    private string _status = string.Empty;

    /// <param name="verb">What the tool is doing, e.g. "Scanning", shown with the elapsed time.</param>
    public RepairConsole(string pane, string intro, string verb)
    {
        _header = $"[{pane}] {intro}{Environment.NewLine}";
        _verb = verb;
    }

    public string Start()
    {
        _lines.Clear();
        _status = _verb + "...";
        return Render();
    }

    public string Push(string line)
    {
        _lines.AppendLine(line);
        return Render();
    }

    /// <summary>Updates the status line, e.g. "Scanning... 12s".</summary>
    public string Heartbeat(int seconds)
    {
        _status = $"{_verb}... {seconds}s";
        return Render();
    }

    public string Finish(bool success, int exitCode)
    {
        _status = success
            ? $"[RESULT] Completed successfully (exit {exitCode})."
            : $"[RESULT] Finished with problems (exit {exitCode}).";
        return Render();
    }

    public string Canceled()
    {
        _status = "[INFO] Canceled before completion.";
        return Render();
    }

    private string Render() => _header + _lines + _status;
}
