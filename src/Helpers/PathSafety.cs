using System.IO;

namespace WinRepairSuite.Helpers;

/// <summary>
/// The folders a wipe must never touch. Paths are compared in full, ignoring case and trailing
/// separators.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// True when the path is protected; <paramref name="reason"/> then completes
    /// "refused because …". A special folder that does not exist here (empty) protects nothing.
    /// </summary>
    public static bool IsProtected(string path, out string reason)
    {
        var full = Normalize(path);
        var windows = Folder(Environment.SpecialFolder.Windows);
        var profile = Folder(Environment.SpecialFolder.UserProfile);
        var users = profile.Length == 0 ? string.Empty : Path.GetDirectoryName(profile) ?? string.Empty;

        reason =
            Same(full, Normalize(Path.GetPathRoot(full)!)) ? "it is the root of a drive" :
            Same(full, windows) ? "it is the Windows folder" :
            windows.Length > 0 && full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? "it is inside the Windows folder" :
            Same(full, Folder(Environment.SpecialFolder.ProgramFiles))
                || Same(full, Folder(Environment.SpecialFolder.ProgramFilesX86)) ? "it is a Program Files folder" :
            Same(full, Folder(Environment.SpecialFolder.CommonApplicationData)) ? "it is the ProgramData folder" :
            Same(full, users) ? "it is the Users folder" :
            Same(Path.GetDirectoryName(full), users) ? "it is the root of a user profile" :
            string.Empty;
        return reason.Length > 0;
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static string Folder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        return path.Length == 0 ? path : Normalize(path);
    }

    private static bool Same(string? a, string b)
        => b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
