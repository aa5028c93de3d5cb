using System.Collections.Generic;
using System.Linq;

namespace WinRepairSuite.Models;

/// <summary>The finished read-only boot configuration diagnosis.</summary>
public class BootConfigReport
{
    public List<OperationStep> Checks { get; set; } = new();

    public BootVerdict Verdict { get; set; }
    public string      Headline { get; set; } = string.Empty;
    public string      Detail { get; set; } = string.Empty;

    /// <summary>
    /// True only when the diagnosis found BitLocker preventing the boot record from
    /// being read - a success with useful information, not a failure.
    /// </summary>
    public bool IsEncryptionBlocking { get; set; }

    public bool NeedsRecreate => Verdict == BootVerdict.RecreateRecommended;
    /// <summary>
    /// All counts are recomputed from Checks on every read, so they follow any change to the list.
    /// </summary>
    public int TotalChecks   => Checks.Count;
    public int ProblemCount  => Checks.Count(c => c.State == CheckState.Problem);
    public int WarningCount  => Checks.Count(c => c.State == CheckState.Warning);
    /// <summary>
    /// Checks that have not run are excluded, so pending rows do not count as unknown results.
    /// </summary>
    public int UnknownCount  => Checks.Count(c => c.State == CheckState.Unknown && c.HasRun);
}
