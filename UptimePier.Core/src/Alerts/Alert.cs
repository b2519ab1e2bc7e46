using Serilog;
using UptimePier.Core.Config;
using UptimePier.Core.Licensing;
using UptimePier.Core.Model;
using UptimePier.Core.Monitoring;

namespace UptimePier.Core.Alerts;

/// <summary>
/// WHAT the monitor says to the people who watch it. The full message (device, check, state, wording,
/// severity) and the place it is sent are two different things.
/// </summary>
public sealed class Alert
{
    /// <summary>
    /// Which switch in the settings produced this alert; the dispatcher keys its severity filter
    /// and its history rules on it.
    /// </summary>
    public AlertRule Rule { get; set; }
    public Severity Severity { get; set; }
    public DateTime TimeUtc { get; set; }

    /// <summary>One-line summary; also the tray text.</summary>
    public string Title { get; set; } = "";

    /// <summary>Longer explanation, for mail and the chat message.</summary>
    public string Body { get; set; } = "";

    /// <summary>
    /// Empty for a monitor problem or a test alert, and then the email body leaves out its Device
    /// line.
    /// </summary>
    public string Device { get; set; } = "";

    /// <summary>Identifies the episode, so one outage does not produce one alert per minute.</summary>
    public string Key { get; set; } = "";
}

/// <summary>
/// Turns device transitions and monitor events into <see cref="Alert"/>s. No delivery, no I/O:
/// deciding what is worth saying is one thing, saying it is another, and the same decisions serve the
/// tray, the channels and the test button.
/// </summary>
public static class AlertEngine
{
    /// <summary>Null when the transition itself asks for nothing (its rule is switched off, or nothing changed).</summary>
    public static Alert? ForTransition(Transition t, CheckState s, AlertSettings settings, DateTime nowUtc)
    {
        // The since-ticks make the key of a down or warning episode; two alerts of one episode
        // share the same SinceUtc, so the history treats them as one.
        var what = s.DeviceName + " - " + s.CheckName;
        var sinceTicks = s.SinceUtc.Ticks;
        switch (t.Kind)
        {
            case TransitionKind.WentDown:
                if (!settings.RuleDown) return null;
                return new Alert { Rule = AlertRule.Down, Severity = s.Severity, TimeUtc = nowUtc,
                    Device = s.DeviceName, Key = $"down:{s.CheckId}:{sinceTicks}",
                    Title = "DOWN: " + what, Body = s.Message };
            case TransitionKind.WentWarning:
                if (!settings.RuleWarning) return null;
                // A warning is sent one step below its check's severity and never below Low, so
                // High becomes Medium and Low or Info both become Low.
                return new Alert { Rule = AlertRule.Warning, Severity = s.Severity > Severity.Low ? s.Severity - 1 : Severity.Low, TimeUtc = nowUtc,
                    Device = s.DeviceName, Key = $"warn:{s.CheckId}:{sinceTicks}",
                    Title = "WARNING: " + what, Body = s.Message };
            case TransitionKind.Recovered:
                if (!settings.RuleRecovered) return null;
                // Keyed on the current time, so every recovery counts as its own alert and is
                // never suppressed as already sent.
                return new Alert { Rule = AlertRule.Recovered, Severity = Severity.Info, TimeUtc = nowUtc,
                    Device = s.DeviceName, Key = $"up:{s.CheckId}:{nowUtc.Ticks}",
                    Title = "OK again: " + what, Body = s.Message };
            case TransitionKind.StillDown:
                // Reminders follow the Down switch; there is no separate switch for them. Each
                // reminder key holds the current ticks, so the history never suppresses one.
                if (!settings.RuleDown) return null;
                return new Alert { Rule = AlertRule.StillDown, Severity = s.Severity, TimeUtc = nowUtc,
                    Device = s.DeviceName, Key = $"still:{s.CheckId}:{nowUtc.Ticks}",
                    Title = $"STILL DOWN since {s.SinceUtc:yyyy-MM-dd HH:mm} UTC: {what}", Body = s.Message };
            default:
                return null;
        }
    }

    /// <summary>The monitor itself cannot do its job (no storage, cannot write its log) - a rule of its own.</summary>
    public static Alert MonitorProblem(string problem, DateTime nowUtc) => new()
    {
        Rule = AlertRule.MonitorProblem, Severity = Severity.High, TimeUtc = nowUtc, Key = "monitor:" + problem + ":" + nowUtc.Date.Ticks,
        Title = "UptimePier needs attention", Body = problem,
    };

    /// <summary>Settings window, test button: proves the whole path from rule to mailbox.</summary>
    public static Alert TestAlert(DateTime nowUtc) => new()
    {
        Rule = AlertRule.Test, Severity = Severity.Info, TimeUtc = nowUtc, Key = "test:" + nowUtc.Ticks,
        Title = "UptimePier test alert", Body = "If you can read this, alerts from UptimePier reach this place.",
    };
}

/// <summary>
/// Remembers which alerts have been sent, so a restart (Windows update, the service coming back) does
/// not replay them all. Records older than 14 days are pruned and no longer count as sent.
/// </summary>
public sealed class AlertHistory
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// Without a path the shared alerts file is used; tests can pass their own path.
    /// </summary>
    public AlertHistory(string? path = null) => _path = path ?? Paths.AlertsSentFile;

    /// <summary>
    /// Atomic claim: the check and the record happen under one lock, so two overlapping cycles (a
    /// restart mid-cycle, a second instance, an early manual cycle) cannot both decide to send and
    /// mail the same alert twice. Returns false when it was already sent.
    /// </summary>
    public bool TryClaim(string key, DateTime nowUtc)
    {
        lock (_gate)
        {
            // The check and the record happen inside a single lock, and that is what makes the
            // claim atomic.
            if (WasSentLocked(key, nowUtc)) return false;
            RecordLocked(key, nowUtc);
            return true;
        }
    }

    /// <summary>Has this alert already been sent? Used both to decide and to not repeat.</summary>
    public bool WasSent(string key, DateTime nowUtc) { lock (_gate) return WasSentLocked(key, nowUtc); }

    public void Record(string key, DateTime nowUtc) { lock (_gate) RecordLocked(key, nowUtc); }

    /// <summary>
    /// Entries older than 14 days count as never sent, even before pruning removes them.
    /// </summary>
    private bool WasSentLocked(string key, DateTime nowUtc) =>
        Load().TryGetValue(key, out var at) && nowUtc - at <= TimeSpan.FromDays(14);

    private void RecordLocked(string key, DateTime nowUtc)
    {
        var data = Load();
        // Pruning runs only when something is written, so the file grows at most by the alerts of
        // 14 days.
        foreach (var stale in data.Where(kv => nowUtc - kv.Value > TimeSpan.FromDays(14)).Select(kv => kv.Key).ToList())
            data.Remove(stale);
        data[key] = nowUtc;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The JSON goes to a temporary file first and then replaces the real one, so a crash
            // leaves either the old history or the new one whole, never half of each.
            File.WriteAllText(_path + ".tmp", System.Text.Json.JsonSerializer.Serialize(data));
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write only means the alert may be sent again after a restart.
        }
    }

    private Dictionary<string, DateTime> Load()
    {
        try
        {
            return File.Exists(_path)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(_path)) ?? new()
                : new Dictionary<string, DateTime>();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt file (power cut in mid-write) is not worth losing monitoring over: start the
            // history again rather than refuse to load at all.
            return new();
        }
    }
}
