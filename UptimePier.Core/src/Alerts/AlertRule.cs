using UptimePier.Core.Licensing;

namespace UptimePier.Core.Alerts;

/// <summary>
/// Why an alert exists. A closed list rather than free text, because the channel policy has to be
/// decidable (and testable) for every case with no I/O and no surprises.
/// </summary>
public enum AlertRule
{
    /// <summary>
    /// The order of these values carries no meaning; nothing compares them.
    /// </summary>
    Down,               // a check or device newly went down
    Warning,            // a check went into its warning band (service stopped, disk filling up)
    Recovered,          // it is back
    StillDown,          // a reminder while it stays down
    MonitorProblem,     // UptimePier itself cannot monitor (no storage, cannot write its log)
    /// <summary>
    /// Test skips both the severity filter and the history.
    /// </summary>
    Test,               // the settings window's test button
}
