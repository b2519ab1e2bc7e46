using System.Text.Json;
using UptimePier.Core.Config;
using UptimePier.Core.Monitoring;

namespace UptimePier.Core.Alerts;

/// <summary>Seam for webhook POST and mail send, so delivery is testable without a network.</summary>
public interface IHttpPoster
{
    /// <returns>The status code. The body is not needed: a non-2xx is a failure to report, nothing else.</returns>
    Task<int> PostJsonAsync(string url, string json, CancellationToken ct);

    /// <returns>True on any 2xx answer.</returns>
    Task<bool> GetAsync(string url, CancellationToken ct);
}

public interface IMailSender
{
    Task SendAsync(SmtpSettings smtp, string? password, string subject, string body, CancellationToken ct);
}

/// <summary>
/// What the channels actually carry. Teams gets an Adaptive Card wrapped in a message envelope,
/// Slack a plain text message, and both get the same wording the email and the tray say.
/// </summary>
public static class WebhookPayloads
{
    // Teams: a message envelope with one Adaptive Card attachment.
    public static string Teams(Alert a) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["type"] = "message",
        ["attachments"] = new object?[]
        {
            new Dictionary<string, object?>
            {
                // Teams takes the card only inside this attachment envelope, with this content
                // type.
                ["contentType"] = "application/vnd.microsoft.card.adaptive",
                ["contentUrl"] = null,
                ["content"] = new Dictionary<string, object?>
                {
                    ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                    ["type"] = "AdaptiveCard",
                    ["version"] = "1.4",
                    ["body"] = new object?[]
                    {
                        new Dictionary<string, object?>
                        {
                            ["type"] = "TextBlock", ["text"] = a.Title, ["weight"] = "Bolder", ["size"] = "Medium", ["wrap"] = true,
                        },
                        new Dictionary<string, object?>
                        {
                            ["type"] = "TextBlock", ["text"] = a.Body, ["wrap"] = true,
                        },
                        new Dictionary<string, object?>
                        {
                            ["type"] = "TextBlock", ["text"] = "UptimePier", ["isSubtle"] = true, ["size"] = "Small",
                        },
                    },
                },
            },
        },
    });

    /// <summary>
    /// The asterisks show the title in bold. The title and body are escaped first, so a &lt; or
    /// &amp; in them cannot change the markup.
    /// </summary>
    public static string Slack(Alert a) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["text"] = "*" + SlackEscape(a.Title) + "*\n" + SlackEscape(a.Body),
    });

    /// <summary>
    /// Escapes the three characters Slack treats as control characters in message text.
    /// The Teams card text is passed as is.
    /// </summary>
    public static string SlackEscape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// The fixed prefix lets recipients sort or filter the mail.
    /// </summary>
    public static string EmailSubject(Alert a) => "[UptimePier] " + a.Title;

    public static string EmailBody(Alert a)
    {
        var sb = new System.Text.StringBuilder();
        // The blank lines set the title and the body apart from the detail lines.
        sb.AppendLine(a.Title).AppendLine().AppendLine(a.Body).AppendLine();
        sb.AppendLine($"Severity: {a.Severity}");
        if (a.Device.Length > 0) sb.AppendLine($"Device: {a.Device}");
        // The time is written in UTC, whatever the server's time zone is.
        sb.AppendLine($"Time: {a.TimeUtc:yyyy-MM-dd HH:mm} UTC")
          .AppendLine().AppendLine("Sent by UptimePier, which runs on your own server.");
        return sb.ToString();
    }
}
