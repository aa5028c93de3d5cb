/*
 * Carries one output line and an error flag for OnOutput events; Message returns Line.
 */
namespace WinRepairSuite.Services;
public class CommandOutputEventArgs : EventArgs
{
    public string Line { get; }
    public bool IsError { get; }
    public string Message => Line;
    public CommandOutputEventArgs(string line, bool isError = false)
    {
        Line = line;
        IsError = isError;
    }
}
