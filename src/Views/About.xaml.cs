using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.Views
{
    /// <summary>
    /// About page: the app's identity plus the environment facts a user or
    /// support would otherwise have to go digging for.
    /// </summary>
    public partial class About : UserControl
    {
        public About()
        {
            InitializeComponent();
            // Binding to itself lets the XAML read the computed properties directly. None of them
            // raise change notifications.
            DataContext = this;
        }

        // The assembly version is the single value the .csproj owns.
        private static Version? AssemblyVersion =>
            Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>"v2.0.0" — what the header shows.</summary>
        public string VersionShort =>
            AssemblyVersion is { } v ? $"v{v.Major}.{v.Minor}.{v.Build}" : "version unknown";

        /// <summary>
        /// Identifies this as the store package rather than a portable EXE,
        /// which is the one edition difference a user can actually observe.
        /// </summary>
        public string EditionName => "Microsoft Store edition";

        /// <summary>
        /// The year comes from the local clock each time the property is read.
        /// </summary>
        public string CopyrightLine =>
            $"© {DateTime.Now.Year} Valvalor Consulting L.L.C. All rights reserved.";

        /// <summary>
        /// Support-relevant environment facts. Gathered on demand rather than
        /// in the constructor so opening the page stays instant.
        /// </summary>
        public IReadOnlyList<InfoRow> Facts
        {
            get
            {
                var rows = new List<InfoRow>
                {
                    new("Version", AssemblyVersion is { } v ? v.ToString() : "unknown"),
                    new("Edition", EditionName),
                    new("Architecture", RuntimeInformation.ProcessArchitecture.ToString()),
                    new("Runtime", RuntimeInformation.FrameworkDescription),
                    new("Windows", RuntimeInformation.OSDescription),
                    new("Running as", PermissionHelper.IsElevated() ? "Administrator" : "Standard user"),
                    new("Activity log", ActivityLogFolder()),
                };
                return rows;
            }
        }

        private static string ActivityLogFolder()
        {
            // Any exception while reading the log directory becomes a placeholder row instead of
            // breaking the page.
            try { return ActivityLogService.Instance.LogDirectory; }
            catch { return "Not available"; }
        }

        private void OnWebsiteClick(object sender, RoutedEventArgs e) => Open("https://www.valvalor.net");

        /// <summary>
        /// Read Me is where the full per-tool detail lives.
        /// </summary>
        private void OnGuideClick(object sender, RoutedEventArgs e) =>
            AppNavigation.GoTo("Read Me");

        /// <summary>
        /// Shell execution lets a web address open in the default browser. Errors are swallowed.
        /// </summary>
        private static void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch { /* nowhere to report it from here */ }
        }
    }
}
