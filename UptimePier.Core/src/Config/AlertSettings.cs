using System.Text.Json.Serialization;
using UptimePier.Core.Model;

namespace UptimePier.Core.Config;

/// <summary>
/// Where alerts go and how chatty they are. Webhook URLs are secrets, kept apart
/// from the settings under the keys below.
/// </summary>
public sealed class AlertSettings
{
    /// <summary>Secret key for the Teams webhook URL.</summary>
    public const string TeamsKey = "webhook:teams";
    /// <summary>
    /// These names are CredentialStore keys; renaming one leaves the stored secret under the old
    /// key.
    /// </summary>
    public const string SlackKey = "webhook:slack";
    public const string SmtpPasswordKey = "smtp:password";
    /// <summary>Secret key for the heartbeat ping URL.</summary>
    public const string HeartbeatKey = "heartbeat:url";

    public bool Teams { get; set; }
    public bool Slack { get; set; }
    public bool Email { get; set; }
    /// <summary>
    /// Tray is the only channel on by default.
    /// </summary>
    public bool Tray { get; set; } = true;

    public SmtpSettings Smtp { get; set; } = new();

    /// <summary>The lowest severity that is alerted.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity MinSeverity { get; set; } = Severity.Low;

    public bool RuleDown { get; set; } = true;
    public bool RuleWarning { get; set; } = true;
    public bool RuleRecovered { get; set; } = true;

    /// <summary>
    /// In minutes: 240 is four hours.
    /// </summary>
    public int RemindEveryMinutes { get; set; } = 240;
}
