/*
 * Carries a success flag, exit code and message, all set once; the message defaults to empty.
 */
namespace WinRepairSuite.Models;

public class OperationResult
{
    public bool Success { get; }
    public int ExitCode { get; }
    public string Message { get; }

    public OperationResult(bool success, int exitCode, string message = "")
    {
        Success = success;
        ExitCode = exitCode;
        Message = message;
    }
}
