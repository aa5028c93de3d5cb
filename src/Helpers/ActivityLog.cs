using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.Helpers;

/// <summary>
/// Records a page's runs in the shared history, with that page's icon.
/// </summary>
public static class ActivityLog
{
    public static void Record(string pane, string detail, ActivityOutcome outcome)
        => ActivityLogService.Instance.Record(pane, detail, PaneGlyphs.ForPane(pane), outcome);

    /// <summary>Logs successText as a success or failureText as a failure, by result.Success.</summary>
    public static void Record(string pane, string successText, string failureText, OperationResult result)
        => Record(pane, result.Success ? successText : failureText,
                  result.Success ? ActivityOutcome.Success : ActivityOutcome.Failed);

    public static void Canceled(string pane, string detail)
        => Record(pane, detail, ActivityOutcome.Canceled);
}
