using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>The repair history: recording runs and reading them back.</summary>
public interface IActivityLogService
{
    void Record(string operation, string detail, string glyph, ActivityOutcome outcome);
    IReadOnlyList<ActivityEntry> GetRecent(int count);
    RepairHistory GetHistory();
}
