namespace UptimePier.Core.Licensing;

/// <summary>The delivery channels an alert can go out on.</summary>
public enum AlertChannel
{
    /// <summary>
    /// Tray delivery only calls the callback the caller gave.
    /// </summary>
    Tray,    // the little window next to the clock
    Teams,
    Slack,
    Email,
}
