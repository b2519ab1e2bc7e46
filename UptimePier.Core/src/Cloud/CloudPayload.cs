using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UptimePier.Core.Config;
using UptimePier.Core.Model;

namespace UptimePier.Core.Cloud;

public sealed class CloudSettings
{
    public bool Enabled { get; set; }
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";

    /// <summary>Full snapshot at least this often, so a change-only stream cannot go silent.</summary>
    public int FullSnapshotEveryMinutes { get; set; } = 10;

    public static string NewSiteId() => Guid.NewGuid().ToString("D");
}

/// <summary>
/// UptimePier Cloud: what may leave the network, and the shape of every message that
/// may. A site roll-up carries device labels and check rows, nothing else: no hosts,
/// no device ids. The dashboard on this network stays on this network.
/// </summary>
public static class CloudPayload
{
    public const int FormatVersion = 1;

    /// <summary>Bounds on what a snapshot carries.</summary>
    public const int MaxChecks = 5_000;
    /// <summary>
    /// Longer names are cut to 120 characters, not rejected.
    /// </summary>
    public const int MaxNameLength = 120;

    /// <summary>The check rows a snapshot carries, addressable by name.</summary>
    public static readonly string[] CheckFields = ["device", "check", "kind", "status", "sinceUtc", "lastCheckUtc"];

    /// <summary>
    /// The labels the site may SEE: the device's own nonblank name, else a number in
    /// list order. Host and device ids never appear - this is the single place that
    /// decision lives.
    /// </summary>
    public static Dictionary<string, string> DeviceLabels(IReadOnlyList<Device>? devices)
    {
        var labels = new Dictionary<string, string>();
        if (devices == null) return labels;
        for (var i = 0; i < devices.Count; i++)
        {
            var d = devices[i];
            // A name equal to the host, ignoring case and surrounding spaces, would expose the
            // host, so it gets a numbered label instead.
            var name = d.Name.Trim();
            // Numbers follow list position from 1: an unnamed third device is "Device 3". A
            // repeated Id keeps the last label.
            labels[d.Id] = name.Length == 0 || name.Equals(d.Host.Trim(), StringComparison.OrdinalIgnoreCase) ? $"Device {i + 1}" : name;
        }
        return labels;
    }

    /// <summary>
    /// Null values are left out of every message.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static byte[] Snapshot(CloudSettings c, MonitorStatus s, DateTime nowUtc, int intervalSeconds, IReadOnlyList<Device>? devices = null)
    {
        var labels = DeviceLabels(devices);
        var checks = s.Checks;
        // Only the first 5,000 checks become rows, in the order the status holds them.
        var rows = checks.Take(MaxChecks).Select(x => new Dictionary<string, object?>
        {
            ["device"] = Clip(labels.TryGetValue(x.DeviceId, out var l) ? l : "Device"),
            ["check"] = Clip(x.CheckName), ["kind"] = x.Kind.ToString(), ["status"] = x.Status.ToString(),
            ["sinceUtc"] = x.SinceUtc, ["lastCheckUtc"] = x.LastCheckUtc,
        }).ToList();
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["v"] = FormatVersion, ["siteId"] = c.SiteId, ["siteName"] = Clip(c.SiteName),
            ["agentVersion"] = s.Version, ["sentUtc"] = nowUtc, ["intervalSeconds"] = intervalSeconds,
            ["counts"] = Counts(checks), ["omitted"] = Math.Max(0, checks.Count - rows.Count), // overflow past the cap stays COUNTED
            ["problems"] = s.Problems.Count, ["checks"] = rows,
        }, Json);
    }

    /// <summary>
    /// The heartbeat carries counts but no check rows.
    /// </summary>
    public static byte[] Heartbeat(CloudSettings c, MonitorStatus s, DateTime nowUtc, int intervalSeconds)
        => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["v"] = FormatVersion, ["siteId"] = c.SiteId, ["siteName"] = Clip(c.SiteName),
            ["agentVersion"] = s.Version, ["sentUtc"] = nowUtc, ["intervalSeconds"] = intervalSeconds,
            ["cycles"] = s.Cycles, ["counts"] = Counts(s.Checks), ["problems"] = s.Problems.Count,
        }, Json);

    /// <summary>
    /// The counts a site sees, EXPLICITLY including zero for statuses with no checks -
    /// the site must be able to tell "all checks healthy" from "field absent".
    /// </summary>
    public static Dictionary<string, int> Counts(IEnumerable<CheckState> checks)
    {
        // Every status starts at zero, so each status name is present even with no checks.
        var c = Enum.GetValues<CheckStatus>().ToDictionary(v => v.ToString(), _ => 0);
        foreach (var x in checks) c[x.Status.ToString()]++;
        return c;
    }

    /// <summary>
    /// Stable state hash for change-only pushing; includes ONLY what a snapshot carries,
    /// so soft-state jitter (samples, durations) never triggers a push.
    /// </summary>
    public static string StateHash(CloudSettings c, MonitorStatus s)
    {
        var sb = new StringBuilder().Append(c.SiteId).Append('|').Append(c.SiteName);
        // Check order is part of the hash: the same checks in another order count as a change.
        foreach (var x in s.Checks) sb.Append('|').Append(x.DeviceId).Append('/').Append(x.CheckName).Append('/').Append(x.Status).Append('/').Append(x.SinceUtc.Ticks);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string Clip(string s) => s.Length <= MaxNameLength ? s : s[..MaxNameLength];
}

/// <summary>
/// The cloud policy gate as a pure rule: the Pro tier may report, the Standard tier
/// only with the cloud feature set to true, every other tier not at all.
/// The dashboard on this network stays local regardless.
/// </summary>
public static class CloudPolicy
{
    public const string FeatureName = "cloud";

    public static bool Allowed(SOLMEVIO.Tools.AppLicenseTier tier, string? feature)
        => tier switch
        {
            SOLMEVIO.Tools.AppLicenseTier.Pro => true,
            SOLMEVIO.Tools.AppLicenseTier.Standard => string.Equals(feature?.Trim(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

    /// <summary>null = allowed to report; otherwise the sentence for the operator.</summary>
    public static string? WhyNot(CloudSettings c, bool allowed)
    {
        // A disabled site says off before the licence is considered.
        if (!c.Enabled) return "Cloud reporting is off.";
        if (!allowed) return "Cloud reporting needs a UptimePier Cloud plan (or the free trial): this license does not include it.";
        if (c.SiteName.Trim().Length == 0) return "Give the site a name first: it is the name in the alert if this site stops reporting.";
        return null;
    }
}
