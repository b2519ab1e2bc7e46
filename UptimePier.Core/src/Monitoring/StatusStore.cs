using System;
using System.IO;
using System.Text.Json;
using UptimePier.Core.Config;
using UptimePier.Core.Model;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// Heartbeat + last state, written by the monitor every cycle and read by the GUI. A heartbeat
/// older than a few intervals tells the GUI the service has stopped.
/// Writers always replace the whole file; readers may see either the old or the new
/// version, never a partial one.
/// </summary>
public sealed class StatusStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private readonly string _path;

    public StatusStore(string? path = null) => _path = path ?? Paths.StatusFile;

    /// <summary>Last heartbeat, or null when the monitor has never run (or the file is unreadable).</summary>
    public MonitorStatus? Load()
    {
        // Load never throws for the listed failures, so the GUI can poll it on a timer without
        // guarding.
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<MonitorStatus>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Mid-write or locked; the next read gets a clean copy.
            return null;
        }
    }

    public void Save(MonitorStatus status)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The whole file is written to a sibling file first and then moved over the target, so
        // readers see the old or the new file, not a partial one.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(status, Options));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>True when the monitor has not written a heartbeat recently, so the GUI can show it as stopped.</summary>
    public static bool IsStale(MonitorStatus? status, DateTime nowUtc, int staleAfterMinutes)
        => status is null || nowUtc - status.HeartbeatUtc > TimeSpan.FromMinutes(Math.Max(1, staleAfterMinutes));
}
