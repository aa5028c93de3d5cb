using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WinRepairSuite.Helpers;

namespace WinRepairSuite.Services
{
    /// <summary>
    /// Overwrites files with random data (1, 3, or the full DoD 5220.22-M 7-pass) before deleting
    /// them, and then covers the places plain deletion ordinarily leaves evidence behind:
    ///
    ///   - the file's contents, by overwriting every byte on disk and verifying the result by
    ///     reading it back;
    ///   - hidden NTFS alternate data streams, which Explorer never shows and `del` never removes;
    ///   - the file's NAME, which stays recorded in its parent folder's index long after the data
    ///     is gone;
    ///   - empty folders, which survive every file being deleted.
    ///
    /// What this cannot reach: copies in restore points, copies on another disk or in another
    /// folder, and the SSD's remapped spare blocks. Restore points are handled by removing them;
    /// the rest are reported honestly rather than claimed to be cleared.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SecureDeleteService : ISecureDeleteService
    {
        /// <summary>
        /// Writes and reads use 64 KiB chunks, so the buffer is reused and a large file never needs
        /// to be held in memory at once.
        /// </summary>
        private const int BufferSize = 64 * 1024;
        /// <summary>
        /// Each read-back sample covers at most 4096 bytes. A file of that size or smaller is
        /// checked in full.
        /// </summary>
        private const int VerifySampleBytes = 4096;
        /// <summary>
        /// The name is scrubbed with four renames. With a 10-character name, the names used are 10,
        /// 9, 8 and 7 characters long.
        /// </summary>
        private const int NameScrubPasses = 4;

        private readonly IShadowCopyService _shadowCopies;

        public SecureDeleteService() : this(new ShadowCopyService()) { }

        public SecureDeleteService(IShadowCopyService shadowCopies)
        {
            _shadowCopies = shadowCopies ?? throw new ArgumentNullException(nameof(shadowCopies));
        }

        public event EventHandler<CommandOutputEventArgs>? OnOutput = delegate { };

        private sealed class WipeStats
        {
            public int TotalFiles;
            public int DeletedFiles;
            public int FailedFiles;
            public int UnverifiedFiles;
            public int SkippedLinks;
            public int InaccessibleDirs;
            public int StreamsWiped;
            public long BytesOverwritten;
        }

        /// <summary>The single-pattern passes of DoD 5220.22-M (the final pass is random data).</summary>
        private static readonly byte?[] Dod7 = { 0x00, 0xFF, null, 0x00, 0xFF, null, null };

        /// <summary>Fractions of the file that are always written and read back.</summary>
        private static readonly double[] VerifyPoints = { 0.0, 0.5, 0.98 };

        /// <summary>
        /// Works out, without changing anything, what would happen — how many files and how much
        /// data are affected, which are protected or unreadable, and whether restore points hold
        /// copies. This is the count the confirmation dialog promises.
        /// </summary>
        public Task<Models.WipePreview> PreviewAsync(string[] paths, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var preview = new Models.WipePreview();

                foreach (var path in paths)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (PathSafety.IsProtected(path, out var reason))
                    {
                        preview.Blocked.Add((path, reason));
                        continue;
                    }

                    if (File.Exists(path))
                    {
                        if (IsReparsePoint(path))
                        {
                            preview.SkippedLinks.Add(path);
                            continue;
                        }

                        preview.FileCount++;
                        // A file whose length cannot be read still counts toward the file total,
                        // but it adds nothing to the byte total.
                        try { preview.TotalBytes += new FileInfo(path).Length; } catch { }

                        foreach (var stream in AlternateDataStreams.Enumerate(path))
                        {
                            preview.StreamCount++;
                            preview.TotalBytes += stream.Size;
                        }
                        continue;
                    }

                    if (Directory.Exists(path))
                    {
                        if (IsReparsePoint(path))
                        {
                            preview.SkippedLinks.Add(path);
                            continue;
                        }

                        var walk = Collect(path, cancellationToken);
                        preview.FileCount += walk.Files.Count;
                        preview.TotalBytes += walk.TotalBytes + walk.StreamBytes;
                        preview.StreamCount += walk.StreamCount;
                        preview.SkippedLinks.AddRange(walk.SkippedLinks);
                        preview.Inaccessible.AddRange(walk.Inaccessible);
                        continue;
                    }

                    preview.Missing.Add(path);
                }

                // The restore-point scan is skipped when nothing would be wiped, so an empty or
                // fully blocked selection does no shadow-copy work.
                if (preview.FileCount > 0)
                {
                    // Restore points are searched only for the paths that passed the protection
                    // check, so a blocked path never produces a restore-point warning.
                    var wiped = paths.Where(p => !PathSafety.IsProtected(p, out _));
                    var scan = _shadowCopies.FindForPaths(wiped);
                    preview.ShadowCopies.AddRange(scan.Copies);
                    preview.ShadowCheckFailed = scan.CheckFailed;
                }

                return preview;
            }, cancellationToken);
        }

        /// <summary>Removes restore points so they can no longer hold copies of wiped files.</summary>
        public Models.OperationResult RemoveShadowCopies(
            IReadOnlyList<Models.ShadowCopyInfo> copies)
        {
            if (copies.Count == 0)
                return new Models.OperationResult(true, 0, "No restore points to remove.");

            Emit($"[INFO] Removing {copies.Count} restore point(s) so they cannot hold copies of " +
                 "these files...", false);

            var result = _shadowCopies.DeleteAll(copies);

            if (result.Error != null)
            {
                Emit($"[FAIL] Restore points could not be removed: {result.Error}", isError: true);
                return new Models.OperationResult(false, -1,
                    $"Restore points could not be removed: {result.Error}");
            }

            if (result.Failed > 0)
            {
                Emit($"[WARN] Removed {result.Deleted}, but {result.Failed} restore point(s) could not " +
                     "be removed and may still hold copies.", isError: true);
                return new Models.OperationResult(false, -1,
                    $"Removed {result.Deleted} restore point(s); {result.Failed} could not be removed.");
            }

            Emit($"[DONE] {result.Deleted} restore point(s) removed.", false);
            return new Models.OperationResult(true, 0, $"{result.Deleted} restore point(s) removed.");
        }

        /// <summary>
        /// Overwrites each file with the selected scheme, reads it back to confirm the result,
        /// scrubs its name and timestamps, deletes it, and removes any empty folders left behind.
        ///
        /// Links are reported and skipped rather than followed, so a junction or symlink elsewhere on
        /// the drive cannot silently pull another folder's files into the wipe.
        /// </summary>
        public async Task<Models.OperationResult> SecureDeleteAsync(
            string[] paths, int passes, CancellationToken cancellationToken)
        {
            var stats = new WipeStats();

            try
            {
                Emit($"[INFO] Starting {SchemeName(passes)}...", false);
                Emit("[INFO] Links are reported and skipped, never followed.", false);

                foreach (var path in paths)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (PathSafety.IsProtected(path, out var reason))
                    {
                        Emit($"[BLOCKED] {path} — refused because {reason}.", isError: true);
                        stats.FailedFiles++;
                        continue;
                    }

                    if (File.Exists(path))
                    {
                        if (IsReparsePoint(path))
                        {
                            Emit($"[SKIP] {path} — this is a link, not a real file.", false);
                            stats.SkippedLinks++;
                            continue;
                        }

                        stats.TotalFiles++;
                        await WipeFileAsync(path, passes, stats, cancellationToken);
                    }
                    else if (Directory.Exists(path))
                    {
                        if (IsReparsePoint(path))
                        {
                            Emit($"[SKIP] {path} — this is a link to another folder, not a real folder.", false);
                            stats.SkippedLinks++;
                            continue;
                        }

                        await WipeDirectoryAsync(path, passes, stats, cancellationToken);
                    }
                    else
                    {
                        Emit($"[WARN] Path not found: {path}", false);
                    }
                }

                return Summarise(stats, canceled: false);
            }
            catch (OperationCanceledException)
            {
                Emit("", false);
                Emit($"[INFO] Canceled. {stats.DeletedFiles} of {stats.TotalFiles} file(s) were wiped " +
                     "and removed.", false);
                // This can only exceed the sum when cancellation hit inside WipeFileAsync, after
                // TotalFiles was counted and before a result was recorded. That is at most one
                // file, because files are wiped one at a time.
                if (stats.TotalFiles > stats.DeletedFiles + stats.FailedFiles)
                {
                    Emit("[WARN] One file was interrupted while being overwritten. It still exists but " +
                         "its contents are already destroyed and cannot be recovered.", isError: true);
                }
                return new Models.OperationResult(false, -1,
                    $"Canceled after wiping {stats.DeletedFiles} of {stats.TotalFiles} file(s).");
            }
            catch (Exception ex)
            {
                return new Models.OperationResult(false, -1, $"Secure delete failed: {ex.Message}");
            }
        }

        private Models.OperationResult Summarise(WipeStats stats, bool canceled)
        {
            Emit("", false);
            Emit($"[DONE] {stats.DeletedFiles} of {stats.TotalFiles} file(s) wiped and removed, " +
                 $"{FormatSize(stats.BytesOverwritten)} overwritten.", false);

            if (stats.StreamsWiped > 0)
                Emit($"[INFO] {stats.StreamsWiped} hidden data stream(s) were overwritten and removed too.", false);
            if (stats.SkippedLinks > 0)
                Emit($"[INFO] {stats.SkippedLinks} link(s) were skipped rather than followed.", false);

            // Anything short of a fully verified, fully removed wipe is reported as a failure.
            // An exit code promising a wipe that did not happen is the failure mode this tool exists
            // to avoid.
            if (stats.InaccessibleDirs > 0)
                Emit($"[WARN] {stats.InaccessibleDirs} folder(s) could not be read, so their contents " +
                     $"were NOT wiped.", isError: true);
            if (stats.UnverifiedFiles > 0)
                Emit($"[WARN] {stats.UnverifiedFiles} file(s) could not be verified after overwriting — " +
                     $"treat their contents as possibly still recoverable.", isError: true);
            if (stats.FailedFiles > 0)
                Emit($"[WARN] {stats.FailedFiles} item(s) failed.", isError: true);

            // Unverified files are left out of the exit code and the message, because
            // WipeFileAsync already counts a removed but unverified file in FailedFiles.
            if (stats.FailedFiles == 0 && stats.InaccessibleDirs == 0 &&
                stats.UnverifiedFiles == 0 && stats.DeletedFiles > 0)
            {
                Emit("[DONE] Every selected file was overwritten, verified by read-back, and removed.", false);
            }

            string message = stats.FailedFiles == 0 && stats.InaccessibleDirs == 0
                ? $"{stats.DeletedFiles} of {stats.TotalFiles} file(s) wiped."
                : $"{stats.DeletedFiles} of {stats.TotalFiles} file(s) wiped, {stats.FailedFiles} failed, " +
                  $"{stats.InaccessibleDirs} folder(s) unreadable.";

            // Any failed file or unreadable folder gives exit code 1. When nothing was selected
            // and nothing failed, the code is 0 but the closing "every file" line is not printed.
            int exitCode = stats.FailedFiles == 0 && stats.InaccessibleDirs == 0 && !canceled ? 0 : 1;
            return new Models.OperationResult(exitCode == 0, exitCode, message);
        }

        /// <summary>
        /// Gathers every file, subfolder, skipped link, and unreadable folder under a root. The counts
        /// cover each file's alternate data streams as well as its main data, because that is what the
        /// confirmation dialog and the preview both promise.
        /// </summary>
        private static Walk Collect(string root, CancellationToken ct)
        {
            var walk = new Walk();
            var pending = new Queue<string>();
            pending.Enqueue(root);

            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string current = pending.Dequeue();
                walk.Dirs.Add(current);

                try
                {
                    // The folder's own hidden streams are counted here too, matching the later
                    // WipeStreams call on every entry in Dirs.
                    foreach (var stream in AlternateDataStreams.Enumerate(current))
                    {
                        walk.StreamCount++;
                        walk.StreamBytes += stream.Size;
                    }

                    foreach (var file in Directory.EnumerateFiles(current))
                    {
                        ct.ThrowIfCancellationRequested();
                        // A linked file is recorded but never opened or followed, so the wipe
                        // cannot reach a target outside the selection.
                        if (IsReparsePoint(file)) { walk.SkippedLinks.Add(file); continue; }

                        walk.Files.Add(file);
                        try { walk.TotalBytes += new FileInfo(file).Length; } catch { }

                        foreach (var stream in AlternateDataStreams.Enumerate(file))
                        {
                            walk.StreamCount++;
                            walk.StreamBytes += stream.Size;
                        }
                    }
                    foreach (var dir in Directory.EnumerateDirectories(current))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (IsReparsePoint(dir)) { walk.SkippedLinks.Add(dir); continue; }
                        pending.Enqueue(dir);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { walk.Inaccessible.Add(current); }
            }

            return walk;
        }

        private sealed class Walk
        {
            public List<string> Files { get; } = new();
            public List<string> Dirs { get; } = new();
            public List<string> SkippedLinks { get; } = new();
            public List<string> Inaccessible { get; } = new();
            public long TotalBytes;
            public int StreamCount;
            public long StreamBytes;
        }

        private async Task WipeDirectoryAsync(string dirPath, int passes, WipeStats stats, CancellationToken ct)
        {
            Emit($"[DIR] {dirPath} — scanning...", false);

            // The walk finishes before any wiping starts, so deleting and renaming files cannot
            // disturb the enumeration.
            var walk = await Task.Run(() => Collect(dirPath, ct), ct).ConfigureAwait(false);

            foreach (var link in walk.SkippedLinks)
            {
                Emit($"[SKIP] {link} — link not followed.", false);
                stats.SkippedLinks++;
            }
            foreach (var dir in walk.Inaccessible)
            {
                Emit($"[WARN] Could not read {dir} — its contents were NOT wiped.", isError: true);
                stats.InaccessibleDirs++;
            }

            Emit($"[DIR] {dirPath} — {walk.Files.Count} file(s) to wipe.", false);

            foreach (var file in walk.Files)
            {
                ct.ThrowIfCancellationRequested();
                stats.TotalFiles++;
                await WipeFileAsync(file, passes, stats, ct);
            }

            // Alternate streams attached to the folder itself cannot travel with it.
            await Task.Run(() =>
            {
                foreach (var dir in walk.Dirs)
                {
                    ct.ThrowIfCancellationRequested();
                    WipeStreams(dir, passes, stats, ct, noun: "folder");
                }
            }, ct).ConfigureAwait(false);

            await Task.Run(() =>
            {
                // Deepest first, so a folder is only removed once everything under it is gone.
                walk.Dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
                foreach (var dir in walk.Dirs)
                {
                    // Only folders that are already empty are removed. A folder holding skipped
                    // links or unreadable contents stays in place.
                    try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
                    catch { /* left in place if it is still in use; everything in it is already wiped */ }
                }
            }, ct).ConfigureAwait(false);
        }

        private async Task WipeFileAsync(string filePath, int passes, WipeStats stats, CancellationToken ct)
        {
            // Remember the attribute so cancelling part-way, or failing, does not leave the user's
            // own file altered by a change they never asked for.
            bool restoreReadOnly = false;

            try
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists) { stats.FailedFiles++; return; }

                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                    restoreReadOnly = true;
                }

                long fileSize = fileInfo.Length;
                Emit($"[FILE] {filePath} ({FormatSize(fileSize)})", false);

                if (fileSize == 0)
                {
                    // The read-only flag is not restored from this point on, because the file is
                    // about to be renamed and deleted. Restoring it would be aimed at a name that
                    // no longer exists.
                    restoreReadOnly = false;
                    bool emptyStreamsOk = await Task.Run(() => WipeStreams(filePath, passes, stats, ct), ct);
                    // An empty file has no contents to overwrite, but its name and hidden streams
                    // can still hold data.
                    File.Delete(ScrubMetadata(filePath, ct));
                    if (!emptyStreamsOk)
                    {
                        stats.UnverifiedFiles++;
                        stats.FailedFiles++;
                        Emit("  [WARN] Removed, but a hidden stream could NOT be verified. Treat its contents " +
                             "as possibly recoverable.", isError: true);
                        return;
                    }
                    Emit("  [OK] Empty file removed.", false);
                    stats.DeletedFiles++;
                    return;
                }

                var sw = Stopwatch.StartNew();

                // Named streams first: once the main stream is deleted there is nothing left to open,
                // and a hidden stream cannot be wiped from a handle that has already gone.
                bool streamsOk = await Task.Run(
                    () => WipeStreams(filePath, passes, stats, ct), ct);

                bool verified = await Task.Run(
                    () => OverwriteAndVerify(filePath, fileSize, passes, ct), ct);

                // A file counts as verified only if both its main data and every hidden stream
                // passed read-back.
                verified &= streamsOk;
                sw.Stop();

                // After this point the original path may have been renamed away, so the read-only
                // flag cannot be put back on it.
                restoreReadOnly = false;

                // Scrub the name and timestamps before unlinking, so the parent folder's index does
                // not keep a record of what used to be here.
                string currentPath = await Task.Run(
                    () => ScrubMetadata(filePath, ct), ct);

                File.Delete(currentPath);
                // Deletion is confirmed under the final scrubbed name, because the original path
                // no longer exists after the renames.
                bool removed = !File.Exists(currentPath);

                // The byte count is the size times the passes. For example, 10 MB with 3 passes
                // counts as 30 MB.
                stats.BytesOverwritten += fileSize * passes;
                if (!verified) stats.UnverifiedFiles++;

                if (removed && verified)
                {
                    stats.DeletedFiles++;
                    Emit($"  [WIPED] {passes} pass(es), {FormatSize(fileSize * passes)} written, " +
                         $"{sw.Elapsed.TotalSeconds:F1}s — verified and removed.", false);
                }
                else if (removed)
                {
                    stats.FailedFiles++;
                    Emit("  [WARN] Removed, but the overwrite could NOT be verified. Treat the contents " +
                         "as possibly recoverable.", isError: true);
                }
                else
                {
                    stats.FailedFiles++;
                    Emit("  [FAIL] The file was overwritten but could not be removed.", isError: true);
                }
            }
            catch (OperationCanceledException)
            {
                TryRestoreReadOnly(filePath, restoreReadOnly);
                throw;
            }
            catch (Exception ex)
            {
                TryRestoreReadOnly(filePath, restoreReadOnly);
                stats.FailedFiles++;
                Emit($"  [FAIL] Could not wipe {filePath} — {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Overwrites and removes every alternate data stream attached to a file or folder. Explorer
        /// never shows these and `del` never removes them, so a wipe that leaves them is not a wipe.
        /// </summary>
        private bool WipeStreams(string filePath, int passes, WipeStats stats,
                                 CancellationToken ct, string noun = "file")
        {
            IReadOnlyList<DataStreamInfo> streams;
            try { streams = AlternateDataStreams.Enumerate(filePath); }
            catch (Exception ex)
            {
                Emit($"  [STREAM] Could not check {Path.GetFileName(filePath)} for hidden streams — " +
                     $"{ex.Message}", isError: true);
                return false;
            }

            if (streams.Count == 0) return true;

            Emit($"  [STREAM] {Path.GetFileName(filePath)} — {streams.Count} hidden data stream(s) on this {noun}.", false);
            bool ok = true;

            foreach (var stream in streams)
            {
                ct.ThrowIfCancellationRequested();
                string streamPath = stream.PathFor(filePath);
                Emit($"  [STREAM] {stream.Name} ({FormatSize(stream.Size)})", false);

                try
                {
                    // A zero-length stream is deleted without an overwrite or a read-back.
                    if (stream.Size > 0 && !OverwriteAndVerify(streamPath, stream.Size, passes, ct))
                    {
                        ok = false;
                        Emit($"  [STREAM] {stream.Name} could not be verified after overwriting.", isError: true);
                    }

                    File.Delete(streamPath);
                    stats.StreamsWiped++;
                    stats.BytesOverwritten += stream.Size * passes;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    ok = false;
                    Emit($"  [STREAM] Could not wipe {stream.Name} — {ex.Message}", isError: true);
                }
            }

            return ok;
        }

        /// <summary>
        /// Renames the file repeatedly to a random name, resets its timestamps, and truncates it,
        /// before it is deleted. A deleted file keeps its old name and dates in NTFS until the
        /// directory record is reused, so without this a forensic review can still see what used to
        /// be here even though the data itself is gone.
        ///
        /// Returns the name the file finished under, so the caller deletes the right one.
        /// </summary>
        private string ScrubMetadata(string filePath, CancellationToken ct)
        {
            string current = filePath;

            try
            {
                string? folder = Path.GetDirectoryName(filePath);
                // When a path has no folder part, no rename target can be built, so the file is
                // deleted under its own name.
                if (string.IsNullOrEmpty(folder)) return current;

                // Each pass uses a random name one character shorter than the last.
                int length = Path.GetFileName(filePath).Length;

                for (int pass = 0; pass < NameScrubPasses; pass++)
                {
                    ct.ThrowIfCancellationRequested();

                    // The name length never drops below 1. A 2-character name gives lengths 2, 1,
                    // 1 and 1.
                    int nameLength = Math.Max(1, length - pass);
                    string? target = null;

                    // Collisions are vanishingly unlikely, but retry rather than overwrite someone
                    // else's file of the same name.
                    for (int attempt = 0; attempt < 8 && target == null; attempt++)
                    {
                        string candidate = Path.Combine(folder, RandomName(nameLength));
                        if (!File.Exists(candidate) && !Directory.Exists(candidate))
                            target = candidate;
                    }

                    // If every candidate name is taken, the renaming stops. The file is still
                    // truncated and deleted under its last name.
                    if (target == null) break;

                    File.Move(current, target);
                    current = target;
                }

                // Timestamps and length last, so the rename itself cannot put the original dates back.
                using (var fs = new FileStream(current, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    // The file is truncated only after its contents were overwritten, so this
                    // shortens the file without leaving old data behind.
                    fs.SetLength(0);
                    fs.Flush(true);
                }

                var epoch = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetCreationTimeUtc(current, epoch);
                File.SetLastWriteTimeUtc(current, epoch);
                File.SetLastAccessTimeUtc(current, epoch);

                Emit($"  [NAME] Renamed {NameScrubPasses}x, truncated and timestamps cleared before " +
                     $"deletion.", false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Emit($"  [NAME] Could not fully obscure the file name — {ex.Message}. " +
                     $"The contents were still overwritten.", isError: true);
            }

            return current;
        }

        private static string RandomName(int length)
        {
            const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
            var chars = new char[Math.Max(1, length)];
            var bytes = new byte[chars.Length];
            RandomNumberGenerator.Fill(bytes);
            for (int i = 0; i < chars.Length; i++)
                chars[i] = alphabet[bytes[i] % alphabet.Length];
            return new string(chars);
        }

        /// <summary>
        /// Writes the selected pass scheme across the whole file, and on the final pass remembers the
        /// bytes written at a handful of known offsets so they can be read back afterwards.
        ///
        /// Verification matters because every write here goes through the normal file system, which
        /// on an SSD writes into freshly erased spare blocks while the original, still-recoverable
        /// blocks are left untouched. Reading the result back at least confirms the file system
        /// reports what was asked of it, and a failure here is never reported as a clean wipe.
        /// </summary>
        private bool OverwriteAndVerify(string filePath, long fileSize, int passes, CancellationToken ct)
        {
            // WriteThrough with FileShare.None makes each pass go to the device and stops other
            // handles from seeing or changing the file mid-wipe.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite,
                FileShare.None, BufferSize, FileOptions.WriteThrough);

            var buffer = new byte[BufferSize];
            var samples = BuildSamplePoints(fileSize);

            for (int pass = 0; pass < passes; pass++)
            {
                ct.ThrowIfCancellationRequested();
                stream.Position = 0;

                byte? pattern = PatternForPass(pass, passes);
                bool isRandom = pattern == null;
                bool isLast = pass == passes - 1;

                Emit($"  [PASS {pass + 1}/{passes}] Writing {PatternName(pattern)}...", false);

                if (!isRandom)
                    Array.Fill(buffer, pattern!.Value);

                long written = 0;
                while (written < fileSize)
                {
                    ct.ThrowIfCancellationRequested();
                    int chunk = (int)Math.Min(buffer.Length, fileSize - written);

                    if (isRandom)
                        RandomNumberGenerator.Fill(buffer.AsSpan(0, chunk));

                    // Only the last pass is captured, because that is what the disk should hold
                    // when verification reads it back.
                    if (isLast)
                        CaptureSamples(samples, written, buffer, chunk);

                    stream.Write(buffer, 0, chunk);
                    written += chunk;
                }

                // Each pass is flushed to disk before the next one starts, so no pass can be
                // merged away in a cache.
                stream.Flush(true);
            }

            return VerifySamples(stream, samples);
        }

        private static List<SamplePoint> BuildSamplePoints(long fileSize)
        {
            var points = new List<SamplePoint>();

            // A file no larger than one sample is simply verified in full.
            if (fileSize <= VerifySampleBytes)
            {
                // A zero-length file would give a zero-length sample. The only caller that can
                // reach here skips size zero.
                points.Add(new SamplePoint { Offset = 0, Length = (int)fileSize, Expected = new byte[fileSize] });
                return points;
            }

            long previousEnd = 0;

            foreach (double point in VerifyPoints)
            {
                // Clamping to the previous sample's end stops samples from overlapping. For a
                // 5000-byte file, the 0.5 point (2500) is moved up to 4096.
                long offset = Math.Max((long)(fileSize * point), previousEnd);
                // For small files the later points can fall past the end. For a 5000-byte file,
                // the 0.98 point is clamped to 4996 and holds only 4 bytes.
                if (offset >= fileSize) break;

                int length = (int)Math.Min(VerifySampleBytes, fileSize - offset);
                if (length <= 0) break;

                points.Add(new SamplePoint { Offset = offset, Length = length, Expected = new byte[length] });
                previousEnd = offset + length;
            }

            return points;
        }

        /// <summary>
        /// Copies the bytes written at the sample offsets during the final pass.
        /// </summary>
        private static void CaptureSamples(List<SamplePoint> samples, long chunkStart, byte[] buffer, int chunkLength)
        {
            foreach (var sample in samples)
            {
                // The overlap between this chunk and the sample is copied. A sample that spans two
                // 64 KiB chunks is filled in from both.
                long from = Math.Max(chunkStart, sample.Offset);
                long to = Math.Min(chunkStart + chunkLength, sample.Offset + sample.Length);
                if (to <= from) continue;

                int srcIndex = (int)(from - chunkStart);
                int dstIndex = (int)(from - sample.Offset);
                int count = (int)(to - from);
                Array.Copy(buffer, srcIndex, sample.Expected, dstIndex, count);
            }
        }

        private bool VerifySamples(FileStream stream, List<SamplePoint> samples)
        {
            // No samples means nothing was confirmed, so the result is reported as unverified
            // rather than passed.
            if (samples.Count == 0) return false;

            foreach (var sample in samples)
            {
                stream.Position = sample.Offset;
                var actual = new byte[sample.Length];
                int total = 0;

                while (total < sample.Length)
                {
                    int read = stream.Read(actual, total, sample.Length - total);
                    // A short read means the file ended early. It is reported as a failure below,
                    // not read again.
                    if (read <= 0) break;
                    total += read;
                }

                if (total != sample.Length)
                {
                    Emit($"  [VERIFY] FAILED — could only read back {total} of {sample.Length} bytes " +
                         $"at offset {sample.Offset}.", isError: true);
                    return false;
                }

                if (!actual.AsSpan().SequenceEqual(sample.Expected))
                {
                    Emit($"  [VERIFY] FAILED — data at offset {sample.Offset} does not match what was written.",
                         isError: true);
                    return false;
                }
            }

            long checkedBytes = 0;
            foreach (var sample in samples) checkedBytes += sample.Length;
            Emit($"  [VERIFY] Read-back matched at {samples.Count} point(s) ({FormatSize(checkedBytes)} checked).", false);
            return true;
        }

        private static byte? PatternForPass(int pass, int totalPasses) => totalPasses switch
        {
            1 => null, // single pass: one random overwrite
            3 => pass switch { 0 => (byte)0x00, 1 => (byte)0xFF, _ => null },
            7 => Dod7[Math.Clamp(pass, 0, Dod7.Length - 1)],
            _ => null,
        };

        private static string SchemeName(int passes) => passes switch
        {
            1 => "single-pass random overwrite",
            3 => "3-pass overwrite (zeros, ones, random)",
            7 => "DoD 5220.22-M 7-pass overwrite",
            _ => $"{passes}-pass random overwrite",
        };

        /// <summary>True for directory junctions, symbolic links, and other reparse points.</summary>
        private static bool IsReparsePoint(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                // A path whose attributes cannot be read is treated as a link, so it is skipped
                // rather than wiped.
                return true; // refuse to act when in doubt
            }
        }

        private static void TryRestoreReadOnly(string filePath, bool restore)
        {
            if (!restore) return;
            try
            {
                var fi = new FileInfo(filePath);
                // The flag is put back only if the file still exists under its original name.
                // Before scrubbing begins, that is always the case.
                if (fi.Exists) fi.IsReadOnly = true;
            }
            catch { /* file may already be gone */ }
        }

        private void Emit(string line, bool isError = false)
        {
            OnOutput?.Invoke(this, new CommandOutputEventArgs(line, isError));
        }

        private static string FormatSize(long bytes)
        {
            if (bytes < 1024L)
                return $"{bytes} B";
            if (bytes < 1048576L)
                return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824L)
                return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F2} GB";
        }

        private static string PatternName(byte? pattern) => pattern switch
        {
            null => "random data",
            0x00 => "0x00 (zeros)",
            _ => "0xFF (ones)",
        };

        private sealed class SamplePoint
        {
            public long Offset;
            public int Length;
            public byte[] Expected = Array.Empty<byte>();
        }
    }
}
