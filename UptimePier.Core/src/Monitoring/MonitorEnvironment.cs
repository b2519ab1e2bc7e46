using UptimePier.Core.Alerts;
using UptimePier.Core.Checks;
using UptimePier.Core.Cloud;
using UptimePier.Core.Config;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// Everything a <see cref="MonitorEngine"/> needs from the outside world, as plain values and
/// delegates. <see cref="MonitorHost.Create"/> fills it for a real run; the command line, the window
/// and the tests fill their own.
/// </summary>
public sealed class MonitorEnvironment
{
    /// <summary>Rereads the settings on every call.</summary>
    public Func<AppSettings> LoadSettings { get; set; } = null!;

    /// <summary>Null when the settings cannot be read right now; when unset the engine uses <see cref="LoadSettings"/>.</summary>
    public Func<AppSettings?>? TryLoadSettings { get; set; }

    public ICheckRunner Runner { get; set; } = null!;
    public StatusStore Status { get; set; } = null!;
    public EventStore Events { get; set; } = null!;

    /// <summary>Null sends every alert to <see cref="Tray"/> only.</summary>
    public AlertDispatcher? Dispatcher { get; set; }

    /// <summary>A stored secret by its key, or null.</summary>
    public Func<string, string?> Secret { get; set; } = _ => null;

    public Func<bool> IsPaid { get; set; } = () => false;

    /// <summary>How many enabled devices are checked; null means no limit.</summary>
    public Func<int?> DeviceLimit { get; set; } = () => null;

    public Action<Alert>? Tray { get; set; }

    /// <summary>Calls the heartbeat address; true on success. Null turns the heartbeat off.</summary>
    public Func<string, CancellationToken, Task<bool>>? Ping { get; set; }

    /// <summary>Stamped into the status file.</summary>
    public string Version { get; set; } = "";

    /// <summary>The current time in UTC; reads the clock unless a caller sets it.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>Null when this run does not report to the cloud.</summary>
    public CloudReporter? Cloud { get; set; }

    /// <summary>Whether the licence allows cloud reporting right now.</summary>
    public Func<bool> CloudAllowed { get; set; } = () => false;
}
