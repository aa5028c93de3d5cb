/*
 * Persists repair activity as an indented JSON list under the roaming application data folder,
 * newest first and trimmed to MaxEntries, and derives summary counts from it. Record, GetRecent
 * and GetHistory each take the same lock and go through LoadLocked, which reads the file only once
 * and then serves the in-memory cache. SaveLocked replaces the cache and rewrites the whole file.
 * Read and write errors are swallowed, so a corrupt file yields an empty list and a failed save
 * still keeps the new entry in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services
{
    /// <summary>
    /// Keeps the most recent repair activity and derives the dashboard's hero
    /// statistics from it — last result, successful repair count, last activity.
    /// </summary>
    public sealed class ActivityLogService : IActivityLogService
    {
        /// <summary>
        /// Cap on retained entries. Keeps the file a few KB.
        /// </summary>
        private const int MaxEntries = 500;

        private readonly string _path;
        /// <summary>
        /// Null until the first load. After that the file is never reread, so changes made to it
        /// outside this instance are not seen.
        /// </summary>
        private List<ActivityEntry>? _cache;
        /// <summary>
        /// Guards both the cache and the file. LoadLocked and SaveLocked assume the caller already
        /// holds it.
        /// </summary>
        private readonly object _gate = new();

        public ActivityLogService()
        {
            _path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WinRepairSuite", "activity.json");
        }

        public string LogDirectory => Path.GetDirectoryName(_path)!;

        public void Record(string operation, string detail, string glyph, ActivityOutcome outcome)
        {
            var entry = new ActivityEntry
            {
                Operation = operation,
                Detail = detail,
                Glyph = string.IsNullOrEmpty(glyph) ? "\uE946" : glyph, // fall back to an info icon
                TimestampUtc = DateTime.UtcNow,
                Outcome = outcome,
            };

            // The read, insert, trim and save steps run under one lock so two concurrent Record
            // calls cannot each save a list that is missing the other's entry.
            lock (_gate)
            {
                var all = LoadLocked();
                all.Insert(0, entry); // newest first
                if (all.Count > MaxEntries)
                {
                    // Drops the oldest entries from the tail. For example, 501 entries after the
                    // insert removes one entry starting at index 500.
                    all.RemoveRange(MaxEntries, all.Count - MaxEntries);
                }
                SaveLocked(all);
            }
        }

        public IReadOnlyList<ActivityEntry> GetRecent(int count)
        {
            lock (_gate)
            {
                // A count of zero or less returns an empty list, and a count above the total
                // returns every entry. ToList hands back a separate list rather than the live
                // cache.
                return LoadLocked().Take(count).ToList();
            }
        }

        public RepairHistory GetHistory()
        {
            lock (_gate)
            {
                var all = LoadLocked();
                // IsCapped turns true at exactly 500 entries because older entries may already
                // have been trimmed. All counts cover only the retained entries.
                var history = new RepairHistory
                {
                    Total = all.Count,
                    IsCapped = all.Count >= MaxEntries,
                };

                foreach (var entry in all)
                {
                    // Outcomes outside these four cases add to Total but to no bucket.
                    switch (entry.Outcome)
                    {
                        case ActivityOutcome.Success: history.Successful++; break;
                        case ActivityOutcome.Warning: history.Warnings++; break;
                        case ActivityOutcome.Failed: history.Failed++; break;
                        case ActivityOutcome.Canceled: history.Canceled++; break;
                    }
                }

                // Relies on the newest-first order kept by Record, so index 0 is the latest entry.
                if (all.Count > 0)
                    history.LastActivityUtc = all[0].TimestampUtc;

                // In newest-first order, the first Success entry is the most recent one.
                // LastSuccessUtc stays unset when there is none.
                var lastSuccess = all.FirstOrDefault(e => e.Outcome == ActivityOutcome.Success);
                if (lastSuccess != null)
                    history.LastSuccessUtc = lastSuccess.TimestampUtc;

                return history;
            }
        }

        // ── Persistence ──────────────────────────────────────────────────────

        /// <summary>Caller must hold <see cref="_gate"/>.</summary>
        private List<ActivityEntry> LoadLocked()
        {
            if (_cache != null)
                return _cache;

            try
            {
                if (File.Exists(_path))
                {
                    var json = File.ReadAllText(_path);
                    // A file containing the JSON literal null deserializes to null, which becomes
                    // an empty list here.
                    _cache = JsonConvert.DeserializeObject<List<ActivityEntry>>(json) ?? new List<ActivityEntry>();
                }
                else
                {
                    _cache = new List<ActivityEntry>();
                }
            }
            catch
            {
                // A corrupt file shouldn't take the dashboard down with it.
                _cache = new List<ActivityEntry>();
            }

            return _cache;
        }

        /// <summary>Caller must hold <see cref="_gate"/>.</summary>
        private void SaveLocked(List<ActivityEntry> entries)
        {
            // The cache is updated before the write, so the in-memory log stays current even if
            // writing the file fails.
            _cache = entries;
            try
            {
                // Creates the folder on first save and does nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            catch
            {
                // Best-effort: losing a log line is preferable to failing a repair.
            }
        }

        /// <summary>
        /// One shared instance, even though the constructor is also public.
        /// </summary>
        public static ActivityLogService Instance { get; } = new();
    }
}
