namespace WinRepairSuite.Models;

/// <summary>
///   What an operation produces: counts and a verdict.
/// </summary>
public class OperationOutcome
{
    /// <summary>The overall verdict.</summary>
    public CheckState State { get; set; } = CheckState.Unknown;

    /// <summary>Steps that ended with a problem.</summary>
    public int FailureCount { get; set; }   // >0 means something could not be fixed

    /// <summary>
    /// The temp cleanup never sets this. It signals partial results through a Warning State and its
    /// Detail text.
    /// </summary>
    public int PartialCount { get; set; } = 0;

    /// <summary>Short verdict headline.</summary>
    public string Headline { get; set; } = string.Empty;

    /// <summary>Plain-language explanation shown on the verdict line.</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>Whether the user should be offered a restart.</summary>
    public bool RestartRequired { get; set; }

    /// <summary>Bytes a cleanup freed - 0 for operations that do not free space.</summary>
    public long BytesFreed { get; set; }
}
