namespace UptimePier.Core.Model;

public enum CheckKind
{
    /// <summary>
    /// Each kind has its own probe method in IProbes.
    /// </summary>
    Ping,
    Tcp,
    Http,
    Certificate,
    WindowsService,
    DiskSpace,
    Snmp,
}

/// <summary>A single check's condition.</summary>
public enum CheckStatus
{
    /// <summary>
    /// Only Unknown comes before a first result.
    /// </summary>
    Unknown,    // monitoring has not finished its first round for this check yet
    Up,
    Warning,    // reachable, but worth a look (disk filling up, a certificate about to expire, a service paused)
    Down,
}

/// <summary>One outcome of a check run. Ok is green, Fail is the red that alerts, Warn is amber that does not.</summary>
public enum Level
{
    Ok,
    Warn,
    Fail,
}

public enum Severity
{
    /// <summary>
    /// Declared from least to most severe; the severity filter and the warning downgrade both
    /// depend on this order.
    /// </summary>
    Info,
    Low,
    Medium,
    High,
    Critical,
}
