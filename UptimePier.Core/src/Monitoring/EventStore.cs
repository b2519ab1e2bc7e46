using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UptimePier.Core.Config;
using UptimePier.Core.Model;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// Append-only event log. Only state transitions are written, never one line per check,
/// so the file grows with incidents, not with uptime. This is what makes the
/// per-device history views possible without storing every probe result forever.
/// Reads tolerate a writer mid-line by skipping lines that don't parse.
/// </summary>
public sealed class EventStore
{
    private readonly string _path;
    /// <summary>
    /// A per-instance lock: it orders Append, Load and Purge only within one EventStore, not across
    /// processes or instances.
    /// </summary>
    private readonly object _gate;
    /// <summary>Whether the last Load read the file to its end; Purge rewrites the file only then.</summary>
    private bool _loadComplete;

    public EventStore(string? path = null)
    {
        _path = path ?? Paths.EventsFile;
        _gate = new object();
    }

    public void Append(StatusEvent e)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Append mode plus shared access lets readers and other writers keep their handles
            // open while a line is added.
            using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var w = new StreamWriter(fs);
            // Each event is one JSON line ending in a newline; Load relies on this
            // one-object-per-line format.
            w.Write(JsonSerializer.Serialize(e) + Environment.NewLine);
        }
    }

    /// <summary>
    /// Latest events, newest first. Reads the whole file and filters in memory:
    /// the log stays small (transitions only) and the GUI wants both ends of it.
    /// </summary>
    public List<StatusEvent> Load(int max = 1000, DateTime? sinceUtc = null)
    {
        var all = new List<StatusEvent>();
        lock (_gate)
        {
            _loadComplete = false;
            try
            {
                if (!File.Exists(_path)) return all;
                // Shared access so a reader never trips over the writer's handle.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var r = new StreamReader(fs);
                string? line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        var e = JsonSerializer.Deserialize<StatusEvent>(line);
                        // The since filter uses an inclusive bound, so an event stamped exactly at
                        // sinceUtc is returned.
                        if (e is not null && (sinceUtc is null || e.TimeUtc >= sinceUtc.Value))
                            all.Add(e);
                    }
                    catch (JsonException)
                    {
                        // A torn line from a concurrent writer; safe to skip.
                    }
                }
                _loadComplete = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: keep whatever was read before the file became unavailable.
            }
        }
        // Sorting happens after the whole file is read, so max picks the newest events regardless
        // of file order.
        return all.OrderByDescending(e => e.TimeUtc).Take(max).ToList();
    }

    /// <summary>
    /// Drops events older than keepDays, rewriting the log atomically. Returns how many were removed.
    /// </summary>
    public int Purge(int keepDays, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return 0;
            // keepDays is clamped to 30 through 36500, so a value of 0 or less still keeps 30 days
            // of history.
            var cutoff = nowUtc.AddDays(-Math.Clamp(keepDays, 30, 36500));
            // Calling Load here re-enters the same lock, which works because C# locks are
            // reentrant on the same thread.
            var all = Load(int.MaxValue);
            // A read that stopped partway leaves the file as it is, so unread events are not lost.
            if (!_loadComplete) return 0;
            var keep = all.Where(e => e.TimeUtc >= cutoff).OrderBy(e => e.TimeUtc).ToList();
            // When nothing is older than the cutoff, the file is not rewritten.
            if (keep.Count == all.Count) return 0;

            var tmp = _path + ".tmp";
            // Kept events are written oldest first, so the rewritten file keeps chronological
            // append order.
            File.WriteAllLines(tmp, keep.Select(e => JsonSerializer.Serialize(e)));
            File.Move(tmp, _path, overwrite: true);
            // Torn lines Load skipped are not in all, so they are dropped by the rewrite and not
            // counted as removed.
            return all.Count - keep.Count;
        }
    }
}
