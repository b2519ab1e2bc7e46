/*
 * Exposes the app's display version, computed once from assembly metadata, and a fixed text
 * describing what data leaves the machine. Both are read-only after type initialization, so any
 * form can read them without setup.
 */
using System.Reflection;

namespace UptimePier.UI;

/// <summary>
/// Application-level facts: the version and <see cref="Disclosure"/>, the text of
/// what the app transmits off the machine, and where.
/// </summary>
static class AppInfo
{
    /// <summary>
    /// Set once by the static constructor and never null, since the worst case falls through to
    /// "?".
    /// </summary>
    public static string Version { get; }

    static AppInfo()
    {
        // Informational version without its build metadata; falls back to the
        // three-part assembly version.
        string raw = typeof(AppInfo).Assembly
                         .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                     ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?";
        // Drops everything from the first '+' on, so "2.3.1+4f9c2e" becomes "2.3.1"; a string with
        // no '+' is returned whole.
        Version = raw.Split('+')[0];
    }

    /// <summary>
    /// Fixed text with no placeholders, shown as it stands; nothing here builds it from settings or
    /// policy, so it does not change with them.
    /// </summary>
    public const string Disclosure =
        "What UptimePier sends off this computer: to the SOLMEVIO licensing server, when you start a trial, " +
        "activate a key, or about every 12 hours to confirm the license is still valid: the license key, " +
        "your email address (trial and activation), a hashed machine id, the product name and version. " +
        "When UptimePier itself fails, the error (its message and where in the program it happened, with " +
        "passwords, e-mail addresses and the Windows user name in file paths masked; the error text can " +
        "still name a device UptimePier was checking) is sent to SOLMEVIO's AutoTicket service (autoticket.example) " +
        "so the bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's " +
        "Ratchet service whether a newer version exists (the version number only); an administrator's " +
        "DisableUpdateChecks policy turns that off. Nothing else leaves this computer: UptimePier probes " +
        "only the devices you list, and your device list, results, history and saved secrets stay on this " +
        "computer (secrets are encrypted for this computer, so any local administrator can read them). " +
        "Alerts go only to the Teams, Slack or mail server you set up yourself, and to the optional " +
        "dead-man address you enter.";
}
