/*
 * Handles startup. It asks PermissionHelper to elevate and records in IsRunningElevated whether
 * this process already has admin rights. When an elevated relaunch has started, it shuts down so
 * that only one window opens. Otherwise it shows MainWindow. Any exception while building or
 * showing that window is reported in a message box, and the process then exits with code 1.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;

using WinRepairSuite.Helpers;

namespace WinRepairSuite
{
    public partial class App : Application
    {
        public const bool IsMicrosoftStoreEdition = true;

        /// <summary>
        /// Set once during OnStartup. It stays false for every elevation result other than
        /// AlreadyElevated.
        /// </summary>
        public static bool IsRunningElevated { get; private set; }

        [SupportedOSPlatform("windows")]
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ElevationResult elevation = PermissionHelper.TryElevate();
            if (elevation == ElevationResult.AlreadyElevated)
            {
                IsRunningElevated = true;
            }
            else
            {
                if (elevation == ElevationResult.RelaunchStarted)
                {
                    // The elevated copy takes over; this instance has nothing left to do.
                    Current.Shutdown();
                    return;
                }
                IsRunningElevated = false;
            }

            try
            {
                await Task.CompletedTask;
                new MainWindow().Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Startup error: " + ex.Message + "\n\n" + ex.GetType().Name,
                                "WinRepairSuite", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown(1);
            }
        }
    }
}
