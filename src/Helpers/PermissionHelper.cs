using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace WinRepairSuite.Helpers;

/// <summary>How an attempt to run as administrator turned out.</summary>
public enum ElevationResult
{
    AlreadyElevated,
    RelaunchStarted,
    Declined,
    Failed,
}

/// <summary>
/// Checks for administrator rights and relaunches this program elevated.
/// </summary>
public static class PermissionHelper
{
    /// <summary>False when the rights cannot be read, as off Windows.</summary>
    public static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Relaunches this program through the UAC prompt unless it already runs as administrator.
    /// </summary>
    public static ElevationResult TryElevate()
        => IsElevated() ? ElevationResult.AlreadyElevated : Relaunch();

    /// <summary>Relaunches elevated and, once that has started, closes this instance.</summary>
    public static void RestartAsAdministrator()
    {
        if (Relaunch() == ElevationResult.RelaunchStarted)
            System.Windows.Application.Current?.Shutdown();
    }

    private static ElevationResult Relaunch()
    {
        try
        {
            var info = new ProcessStartInfo(Environment.ProcessPath ?? string.Empty)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
                info.ArgumentList.Add(arg);

            using var process = Process.Start(info);
            return process is null ? ElevationResult.Failed : ElevationResult.RelaunchStarted;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user said no at the UAC prompt.
            return ElevationResult.Declined;
        }
        catch
        {
            return ElevationResult.Failed;
        }
    }
}
