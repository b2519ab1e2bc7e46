using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UptimePier.Core.Model;

/// <summary>A single monitored item on a device: a ping, a port, an HTTP page, a cert, a service...</summary>
public sealed class CheckDef
{
    /// <summary>
    /// The ID is generated once and then persisted; CheckState and StatusEvent link to a check by
    /// this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Enums are stored as names, so reordering enum members does not change what saved files mean.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckKind Kind { get; set; }

    /// <summary>
    /// The state machine treats values below 10 as 10.
    /// </summary>
    public int IntervalSeconds { get; set; } = 60;
    public int TimeoutSeconds { get; set; } = 10;

    /// <summary>Consecutive failures required before the check is reported Down (flap suppression).</summary>
    public int FailuresBeforeDown { get; set; } = 2;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity Severity { get; set; } = Severity.High;

    // Kind specific fields. Unused ones are simply ignored for other kinds.
    public string Url { get; set; } = "";          // Http
    /// <summary>
    /// Used as a range together with MaxStatus, so the default accepts 2xx and 3xx responses.
    /// </summary>
    public int MinStatus { get; set; } = 200;      // Http
    public int MaxStatus { get; set; } = 399;      // Http
    public string ExpectText { get; set; } = "";   // Http, must appear in the body

    public int Port { get; set; }                    // Port

    public int WarnDays { get; set; } = 21;           // Certificate (and generic: warn when < N days left)
    public string ServiceName { get; set; } = "";     // Service
    public string Drive { get; set; } = "C:";         // Disk
    public int WarnFreePercent { get; set; } = 15;
    public int FailFreePercent { get; set; } = 5;

    public string Community { get; set; } = "public";// Snmp v2c
    public string Oid { get; set; } = "";
    public double? SnmpMin { get; set; }
    public double? SnmpMax { get; set; }

    /// <summary>
    /// Not serialized; it falls back to the kind's name when Name is blank.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Kind.ToString() : Name;
}

/// <summary>A host that owns checks and appears as one row in the dashboard.</summary>
public sealed class Device
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";              // hostname or IP, used by Ping / Port checks
    public string Group { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public List<CheckDef> Checks { get; set; } = new();

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Host : Name;
}

/// <summary>What a probe returns. Self-contained so checks stay testable without UI or services.</summary>
/// <param name="Value">The quantity the check measured (ms, percent, days, a count): the number behind the message.</param>
public sealed record CheckResult(Level Level, string Message, long DurationMs = 0, string Value = "")
{
    public static CheckResult Ok(string message, long ms = 0, string value = "") => new(Level.Ok, message, ms, value);
    public static CheckResult Warn(string message, long ms = 0, string value = "") => new(Level.Warn, message, ms, value);
    public static CheckResult Fail(string message, long ms = 0, string value = "") => new(Level.Fail, message, ms, value);
}

/// <summary>Current, persisted state of one check. Survives service restarts.</summary>
public sealed class CheckState
{
    public string DeviceId { get; set; } = "";
    public string CheckId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CheckName { get; set; } = "";
    public string Message { get; set; } = "";
    public string Value { get; set; } = "";          // latest measured quantity, shown in the row

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckKind Kind { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckStatus Status { get; set; }

    /// <summary>
    /// Reset only when the status actually changes, so it shows how long the current status has
    /// held.
    /// </summary>
    public DateTime SinceUtc { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    /// <summary>
    /// Counts problem results since the last Ok; the state machine resets it to zero on every Ok.
    /// </summary>
    public int ConsecutiveProblems { get; set; }
    public long LastMs { get; set; }

    /// <summary>When we last actually sent an alert for this check (drives reminders).</summary>
    public DateTime? LastAlertUtc { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity Severity { get; set; } = Severity.High;

    /// <summary>
    /// Defaults to true, so a state created or loaded without this field counts as already alerted.
    /// </summary>
    public bool ProblemAlerted { get; set; } = true;
}

/// <summary>A recorded state change. Only transitions are stored, to keep the log small.</summary>
public sealed class StatusEvent
{
    public DateTime TimeUtc { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CheckId { get; set; } = "";
    public string CheckName { get; set; } = "";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckStatus From { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckStatus To { get; set; }

    public string Message { get; set; } = "";
}

/// <summary>Heartbeat written by the monitoring service, read by the GUI to show "is it even running?".</summary>
public sealed class MonitorStatus
{
    /// <summary>
    /// StatusStore.IsStale compares this against the current time.
    /// </summary>
    public DateTime HeartbeatUtc { get; set; }
    public DateTime StartedUtc { get; set; }
    public string Version { get; set; } = "";
    public long Cycles { get; set; }

    /// <summary>Non-monitoring problems, e.g. network discovery could not list devices.</summary>
    public List<string> Problems { get; set; } = new();

    public List<CheckState> Checks { get; set; } = new();
}
