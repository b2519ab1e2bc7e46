using System;
using System.IO;
using System.Threading.Tasks;
using UptimePier.Core.Alerts;
using UptimePier.Core.Checks;
using UptimePier.Core.Cloud;
using UptimePier.Core.Config;
using UptimePier.Core.Licensing;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// Composition root: wires the concrete app services (settings from disk, local
/// probes, credentials, edition) into the platform monitoring engine. Keeps flavoured
/// choices here, out of the shared <see cref="MonitorEngine"/>.
/// </summary>
public static class MonitorHost
{
    /// <summary>Builds a complete, runnable monitoring environment.</summary>
    /// <param name="version">App version stamped into heartbeat status.</param>
    /// <param name="root">Data root; defaults to the configured one.</param>
    /// <param name="probes">Check probes for this flavour. When null, uses the default
    /// <see cref="Probes"/>, so the service still probes on its own.</param>
    /// <param name="tray">Optional live tray toast for problem/recover alerts.</param>
    /// <param name="cloudSink">Optional cloud forwarder; reports only when the cloud policy allows it.</param>
    public static MonitorEnvironment Create(string version, string? root = null, IProbes? probes = null, Action<Alert>? tray = null,
        ICloudSink? cloudSink = null)
    {
        // Every path below hangs off this root, so passing a root isolates settings, status,
        // events, alert history and credentials together.
        root ??= Paths.Root;
        var settingsPath = Path.Combine(root, "settings.json");
        var credPath = Path.Combine(root, "credentials.dat");

        // Settings are exposed as loaders rather than a loaded copy, so each call rereads
        // settings.json and edits on disk take effect on the next call.
        return new MonitorEnvironment
        {
            LoadSettings = () => SettingsStore.Load(settingsPath),
            // Non-throwing variant for the service heartbeat poll: an unreadable settings.json
            // returns null instead of crashing the poll.
            TryLoadSettings = () => SettingsStore.TryLoad(settingsPath),
            Runner = new CheckRunner(probes ?? new Probes()),
            Status = new StatusStore(Path.Combine(root, "status.json")),
            Events = new EventStore(Path.Combine(root, "events.jsonl")),
            Dispatcher = new AlertDispatcher(new HttpPoster(), new SmtpMailSender(), new AlertHistory(Path.Combine(root, "alerts-sent.json"))),
            Secret = key => CredentialStore.TryGet(key, out _, credPath),
            IsPaid = () => AppLicense.IsPaidEdition,
            DeviceLimit = DevicePlan.Current,
            Tray = tray,
            Ping = async (url, ct) => await new HttpPoster().GetAsync(url, ct).ConfigureAwait(false),
            Version = version,
            Cloud = cloudSink is null ? null : new CloudReporter(cloudSink),
            // Recomputed on every call, so a purchase unlocks without restart.
            CloudAllowed = () => CloudPolicy.Allowed(AppLicense.Core.Tier, SOLMEVIO.Tools.LicenseManager.GetFeature("cloud")),
        };
    }

    /// <summary>
    /// Renews the bearer-style key the companion app and the locally hosted dashboard
    /// use. A missing or too-short key would leave a local <c>http://</c> listener
    /// anonymous or unreachable, so a new one is generated and saved.
    /// </summary>
    /// <returns>True when settings.json was rewritten with a new key.</returns>
    public static bool EnsureDashboardKey(string? settingsPath = null)
    {
        // Reads with the non-throwing loader, so an unreadable file is left untouched rather than
        // overwritten with defaults plus a new key.
        var settings = SettingsStore.TryLoad(settingsPath);
        if (settings is null)                      return false;             // keep whatever is on disk
        // Sixteen characters is the minimum accepted length; anything shorter, including an empty
        // key, is replaced.
        if (settings.DashboardKey.Length >= 16)    return false;             // already a usable secret
        settings.DashboardKey = AppSettings.NewKey();
        // The caller gets true only after the save, so it can tell that clients holding the old
        // key need the new one.
        SettingsStore.Save(settings, settingsPath);
        return true;
    }
}
