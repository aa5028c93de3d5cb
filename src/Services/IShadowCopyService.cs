using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Scan for and removal of previous-version/shadow copies of given paths.
/// </summary>
public interface IShadowCopyService
{
    /// <summary>
    /// Read-only scan for shadow copies of the given paths.
    /// </summary>
    ShadowCopyScan FindForPaths(IEnumerable<string> paths);

    /// <summary>
    /// Removes every shadow copy in <paramref name="copies"/>.
    /// </summary>
    ShadowDeleteResult DeleteAll(IEnumerable<ShadowCopyInfo> copies);
}
