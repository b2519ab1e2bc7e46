namespace UptimePier.Core.Licensing;

/// <summary>What the free edition leaves out.</summary>
public static class EditionPolicy
{
    public const string FreeNote =
        "Free edition: up to 10 devices, alerts in the tray only. The free trial or a license adds Teams, Slack and email alerts and up to 5,000 devices.";

    /// <summary>The tray always; Teams, Slack and email only with the trial or a license.</summary>
    public static bool CanDeliver(AlertChannel channel, bool paid) => channel == AlertChannel.Tray || paid;
}
