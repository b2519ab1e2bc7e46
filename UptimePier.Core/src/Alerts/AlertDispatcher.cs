using Serilog;
using UptimePier.Core.Config;
using UptimePier.Core.Licensing;

namespace UptimePier.Core.Alerts;

/// <summary>
/// Sends an <see cref="Alert"/> wherever its switches and the edition say. Alerts below
/// <see cref="AlertSettings.MinSeverity"/> are dropped, and with a history each alert is sent
/// at most once per episode.
/// </summary>
public sealed class AlertDispatcher
{
    private readonly IHttpPoster _http;
    private readonly IMailSender _mail;
    private readonly AlertHistory? _history;

    public AlertDispatcher(IHttpPoster http, IMailSender mail, AlertHistory? history = null)
    {
        _http = http;
        _mail = mail;
        _history = history;
    }

    /// <summary>
    /// Only fully-formed https addresses are called. A value that is not an absolute https URI
    /// with a non-empty host is treated as no address saved.
    /// </summary>
    public static bool IsAcceptableWebhookUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Length > 0;

    /// <returns>What happened per channel</returns>
    public async Task<List<DeliveryResult>> DeliverAsync(IEnumerable<Alert> alerts, AlertSettings s, bool paid,
        Func<string, string?> secret, Action<Alert>? tray, DateTime nowUtc, CancellationToken ct = default)
    {
        var results = new List<DeliveryResult>();
        // Most severe first, so when a pass is cancelled the important alerts have already gone
        // out.
        foreach (var a in alerts.OrderByDescending(x => x.Severity))
        {
            // Severity filter: below the owner's chosen floor a down/warning is dropped. Recovered
            // and Test are never filtered - a recovery is always worth telling, and Test must actually test.
            if (a.Severity < s.MinSeverity && a.Rule is not AlertRule.Recovered and not AlertRule.Test) continue;
            // Test is never recorded, so pressing the button twice still tests; every other alert is sent at most once per episode.
            if (a.Rule == AlertRule.Test || _history is null || !_history.WasSent(a.Key, nowUtc))
            {
                var sent = new List<DeliveryResult>();
                // A channel is used only when it is switched on and the edition allows it. A tray
                // entry counts as delivered even when no tray callback is given.
                if (s.Tray && EditionPolicy.CanDeliver(AlertChannel.Tray, paid))
                {
                    tray?.Invoke(a);
                    sent.Add(new DeliveryResult(AlertChannel.Tray, a.Key, true, ""));
                }
                if (s.Teams && EditionPolicy.CanDeliver(AlertChannel.Teams, paid))
                    sent.Add(await Webhook(AlertChannel.Teams, AlertSettings.TeamsKey, WebhookPayloads.Teams(a), a, secret, ct));
                if (s.Slack && EditionPolicy.CanDeliver(AlertChannel.Slack, paid))
                    sent.Add(await Webhook(AlertChannel.Slack, AlertSettings.SlackKey, WebhookPayloads.Slack(a), a, secret, ct));
                if (s.Email && EditionPolicy.CanDeliver(AlertChannel.Email, paid))
                    sent.Add(await Email(s, a, secret, ct));
                // An empty result means no channel was switched on; the alert is then still
                // recorded, so it is not retried on every cycle.
                results.AddRange(sent);
                // If every attempt failed, the record is left out deliberately, so the next cycle tries again.
                if (a.Rule != AlertRule.Test && _history is not null
                    && (sent.Count == 0 || sent.Any(r => r.Ok)))
                    _history.Record(a.Key, nowUtc);
            }
        }
        return results;
    }

    private async Task<DeliveryResult> Webhook(AlertChannel channel, string secretKey, string payload, Alert a,
        Func<string, string?> secret, CancellationToken ct)
    {
        var url = secret(secretKey);
        // A missing or non-https address fails at once, without any network call.
        if (!IsAcceptableWebhookUrl(url))
            return Fail(channel, a, $"{channel} webhook: no valid https address is saved.");
        try
        {
            var status = await _http.PostJsonAsync(url!.Trim(), payload, ct).ConfigureAwait(false);
            // Only 2xx counts as delivered; a redirect or an error code is a failure.
            return status is >= 200 and < 300
                ? new DeliveryResult(channel, a.Key, true, "")
                : Fail(channel, a, $"{channel} answered HTTP {status}.");
        }
        // A cancelled delivery is an aborted run, not a failed channel. It must propagate so the
        // monitor loop counts the whole delivery pass as cancelled (nothing recorded, same pass
        // re-tried) instead of attributing it to this channel as "could not be reached".
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // Type only: the exception message of an HTTP client can contain the webhook URL, and must not reach the log.
        catch (Exception e) { return Fail(channel, a, $"{channel} could not be reached ({e.GetType().Name})."); }
    }

    private async Task<DeliveryResult> Email(AlertSettings s, Alert a, Func<string, string?> secret, CancellationToken ct)
    {
        // Mail is attempted only when server, sender and recipient are all set.
        if (!s.Smtp.IsComplete)
            return Fail(AlertChannel.Email, a, "Email: the mail server, sender and recipient are not all set.");
        try
        {
            // The password can be null; the settings carry everything else the mail needs.
            await _mail.SendAsync(s.Smtp, secret(AlertSettings.SmtpPasswordKey), WebhookPayloads.EmailSubject(a),
                WebhookPayloads.EmailBody(a), ct).ConfigureAwait(false);
            return new DeliveryResult(AlertChannel.Email, a.Key, true, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return Fail(AlertChannel.Email, a, "Email could not be sent (" + e.GetType().Name + ")."); }
    }

    private static DeliveryResult Fail(AlertChannel channel, Alert a, string error)
    {
        // Callers pass only the exception type, so this warning never carries a webhook URL.
        Log.Warning("Alert delivery failed: {Channel}: {Reason}", channel, error);
        return new DeliveryResult(channel, a.Key, false, error);
    }
}

/// <summary>
/// Ok false always comes with a non-empty Error text; Ok true always has an empty one.
/// </summary>
public sealed record DeliveryResult(AlertChannel Channel, string AlertKey, bool Ok, string Error);
