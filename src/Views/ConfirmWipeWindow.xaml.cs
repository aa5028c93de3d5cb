/*
 * Modal confirmation dialog for a secure wipe, built from a WipePreview, the target paths and a
 * scheme label. The constructor turns the preview into display strings: a headline with file,
 * stream and size counts, a method line, a restore point summary and a list of notices. It then
 * binds the window to itself. Confirm stays disabled until the box holds exactly DELETE.
 * DialogResult carries the decision, and RemoveShadowCopies carries the restore point choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using WinRepairSuite.Models;

namespace WinRepairSuite.Views
{
    /// <summary>
    /// Final confirmation before a secure wipe. This is shown after the
    /// selection has been measured, so the person deleting sees what is about
    /// to happen and how to back out.
    /// </summary>
    public partial class ConfirmWipeWindow : Window
    {
        // Typing a word makes the decision deliberate. "Yes/No" clicked through
        // without reading is exactly how people lose files.
        private const string RequiredWord = "DELETE";

        public ConfirmWipeWindow(WipePreview preview,
                                 IEnumerable<string> targets,
                                 string schemeLabel)
        {
            InitializeComponent();

            // Copies the targets into a list so the incoming sequence is enumerated only once.
            Targets = targets.ToList();
            HasShadowCopies = preview.HasShadowCopies;
            // A failed restore point check is flagged only when none were found. If some were
            // found, the shadow headline already warns.
            ShadowCheckFailed = preview.ShadowCheckFailed && !preview.HasShadowCopies;

            // Prefers the drive letter and falls back to the volume name when the letter is empty.
            // Duplicates are removed ignoring case, so three points on C: list C: once.
            var drives = preview.ShadowCopies
                .Select(s => string.IsNullOrEmpty(s.DriveLetter) ? s.VolumeName : s.DriveLetter)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only a count of exactly one gets singular wording. For example, three points spread
            // over C: and D: give "3 restore points exist on C:, D:".
            ShadowHeadline = preview.ShadowCopies.Count == 1
                ? $"1 restore point exists on {string.Join(", ", drives)}"
                : $"{preview.ShadowCopies.Count} restore points exist on {string.Join(", ", drives)}";

            // N0 adds thousands separators under the current culture, so 12345 becomes "12,345
            // files".
            string filesWord = preview.FileCount == 1 ? "1 file" : $"{preview.FileCount:N0} files";
            // The stream clause is added only when the count is non-zero, with separate wording
            // for exactly one.
            string streamPart = preview.StreamCount switch
            {
                0 => "",
                1 => ", plus 1 hidden data stream",
                _ => $", plus {preview.StreamCount:N0} hidden data streams",
            };

            Headline =
                $"{filesWord}{streamPart} ({FormatSize(preview.TotalBytes)}) " +
                $"will be overwritten and deleted.";

            MethodLine =
                $"Method: {schemeLabel}. Files do not go to the Recycle Bin and " +
                $"cannot be restored afterwards.";

            // Built from the preview before binding, so the list never changes while the dialog is
            // open.
            Notices = BuildNotices(preview);

            LimitsLine =
                "Each file is overwritten along with any hidden streams attached to it — and to the " +
                "folders it sits in — then renamed several times, truncated and stripped of its " +
                "timestamps before deletion, so the name is much harder to recover too. What this " +
                "cannot promise depends on the drive: on an SSD or any flash storage (USB stick, SD " +
                "card, most modern laptops) the drive decides where writes physically land, so the " +
                "original data can survive in areas the app cannot reach. Very small files held " +
                "inside the file table, and copies in backups elsewhere, are also outside its reach.";

            DataContext = this;
        }

        /// <summary>
        /// Orders notices as refused paths, then skipped links, unreadable folders and finally
        /// missing targets. Long lists show five items and then a remainder line, so 8 links show
        /// five paths followed by "…and 3 more".
        /// </summary>
        private static List<string> BuildNotices(WipePreview preview)
        {
            var notices = new List<string>();

            foreach (var (path, reason) in preview.Blocked)
                notices.Add($"REFUSED — {path} will not be touched because {reason}.");

            if (preview.SkippedLinks.Count > 0)
            {
                notices.Add($"{preview.SkippedLinks.Count} link(s) found inside the selection will be " +
                            "skipped, not followed, so whatever they point at is left alone:");
                foreach (var link in preview.SkippedLinks.Take(5))
                    notices.Add($"      {link}");
                if (preview.SkippedLinks.Count > 5)
                    notices.Add($"      …and {preview.SkippedLinks.Count - 5} more");
            }

            if (preview.Inaccessible.Count > 0)
            {
                notices.Add($"{preview.Inaccessible.Count} folder(s) could not be read, so their contents " +
                            $"will NOT be wiped:");
                foreach (var path in preview.Inaccessible.Take(5))
                    notices.Add($"      {path}");
                if (preview.Inaccessible.Count > 5)
                    notices.Add($"      …and {preview.Inaccessible.Count - 5} more");
            }

            foreach (var missing in preview.Missing)
                notices.Add($"No longer exists, will be ignored — {missing}");

            return notices;
        }

        /// <summary>
        /// The match is ordinal and therefore case-sensitive, so "delete" leaves the button
        /// disabled. Surrounding spaces are trimmed first.
        /// </summary>
        private void OnConfirmTextChanged(object sender, TextChangedEventArgs e)
        {
            ConfirmButton.IsEnabled = string.Equals(
                ConfirmBox.Text.Trim(), RequiredWord, StringComparison.Ordinal);
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // Rechecking the enabled state means the dialog can only close with true after the
            // word has matched.
            if (!ConfirmButton.IsEnabled) return;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Uses binary units. For example, 1536 bytes shows as "1.5 KB" and 1572864 bytes as "1.5
        /// MB". Gigabytes get two decimals.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)               return $"{bytes} B";
            if (bytes < 1024 * 1024)        return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0*1024):F1} MB";
            return $"{bytes / (1024.0*1024*1024):F2} GB";
        }
        public string Headline { get; }
        public string MethodLine { get; }
        public string LimitsLine { get; }
        public List<string> Targets { get; }
        public List<string> Notices { get; }
        /// <summary>
        /// Derived from Notices so the XAML can hide the notice section when the list is empty.
        /// </summary>
        public bool HasNotices => Notices.Count > 0;
        public bool HasShadowCopies { get; }
        public string ShadowHeadline { get; }
        public bool ShadowCheckFailed { get; }

        /// <summary>
        /// Whether the person asked for the restore points to be removed too.
        /// Only meaningful when restore points were found.
        /// </summary>
        public bool RemoveShadowCopies =>
            HasShadowCopies && (RemoveShadowsBox.IsChecked ?? false);
    }
}
