/*
 * Builds the dashboard page as one HTML string from the view settings, the latest monitor status
 * (which may be null) and a sequence of status events, measured against a time the caller passes
 * in. Label gives the short status words that serve both as visible text and as the CSS class
 * names of the inline style. Ago gives rough durations. StatusStore.IsStale chooses between a red
 * stopped banner and a one-line summary. A table of checks, with those down first and warnings
 * next, is followed by at most 50 recent changes.
 */
using System.Net;
using System.Text;
using UptimePier.Core.Model;
using UptimePier.Core.Monitoring;

namespace UptimePier.Core.Dashboard;

/// <summary>
/// The dashboard page and the short wordings the console and the window share. The page is read
/// only, refreshes itself without script (the server's policy allows inline style only) and
/// encodes every name it shows.
/// </summary>
public static class DashboardHtml
{
    public static string Label(CheckStatus status) => status switch
    {
        CheckStatus.Up => "OK",
        CheckStatus.Warning => "WARN",
        CheckStatus.Down => "DOWN",
        _ => "UNKNOWN",
    };

    /// <summary>A span as people say it: "less than a minute", "5 minutes", "3 hours", "2 days".</summary>
    public static string Ago(TimeSpan span)
    {
        // Any span under one minute, negative spans included, reads "less than a minute".
        if (span < TimeSpan.FromMinutes(1)) return "less than a minute";
        if (span < TimeSpan.FromHours(1)) return Count((int)span.TotalMinutes, "minute");
        // The casts truncate, so 90 minutes gives "1 hour" and 23 hours 59 minutes gives "23
        // hours".
        if (span < TimeSpan.FromDays(1)) return Count((int)span.TotalHours, "hour");
        return Count((int)span.TotalDays, "day");
    }

    /// <summary>
    /// Only exactly 1 is singular; every band above starts at 1, so 0 never reaches here.
    /// </summary>
    private static string Count(int n, string unit) => n == 1 ? "1 " + unit : $"{n} {unit}s";

    private static string E(string s) => WebUtility.HtmlEncode(s);

    public static string Render(DashboardView view, MonitorStatus? status, IEnumerable<StatusEvent> events, DateTime nowUtc)
    {
        // A blank or whitespace-only site name falls back to the product name for both the title
        // and the heading.
        var title = view.SiteName.Trim().Length > 0 ? view.SiteName.Trim() : "UptimePier";
        // With no status the counts are all zero and the checks table has only its header row.
        var checks = status?.Checks ?? new List<CheckState>();
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"30\">")
            .Append("<title>").Append(E(title)).Append("</title><style>")
            .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:1.5em;color:#222}table{border-collapse:collapse;width:100%}")
            .Append("td,th{text-align:left;padding:.3em .6em;border-bottom:1px solid #ddd}.OK{color:#2e8b57}.WARN{color:#d2691e}")
            .Append(".DOWN{color:#b22222}.UNKNOWN{color:#777}.stopped{background:#b22222;color:#fff;padding:.6em}</style></head><body>")
            .Append("<h1>").Append(E(title)).Append("</h1>");

        // The summary branch dereferences status, so it relies on IsStale treating a null status
        // as stale; the banner covers both the never-written and the old-heartbeat case.
        if (StatusStore.IsStale(status, nowUtc, view.StaleAfterMinutes))
            html.Append("<p class=\"stopped\">MONITORING HAS STOPPED: ")
                .Append(status is null ? "UptimePier has never written a status." : "the last heartbeat was " + Ago(nowUtc - status.HeartbeatUtc) + " ago.")
                .Append(" Nothing is being checked.</p>");
        else
            html.Append("<p>").Append(checks.Count(c => c.Status == CheckStatus.Down)).Append(" down, ")
                .Append(checks.Count(c => c.Status == CheckStatus.Warning)).Append(" warning, ")
                .Append(checks.Count(c => c.Status == CheckStatus.Up)).Append(" ok. Last check ")
                .Append(Ago(nowUtc - status!.HeartbeatUtc)).Append(" ago.</p>");

        foreach (var problem in status?.Problems ?? new List<string>())
            html.Append("<p class=\"WARN\">").Append(E(problem)).Append("</p>");

        html.Append("<table><tr><th>Status</th><th>Device</th><th>Check</th><th>Message</th><th>Since (UTC)</th></tr>");
        // Sorting descending on a bool puts true first, and LINQ ordering is stable, so rows run
        // Down, then Warning, then the rest in their original order.
        foreach (var c in checks.OrderByDescending(c => c.Status == CheckStatus.Down).ThenByDescending(c => c.Status == CheckStatus.Warning))
        {
            var label = Label(c.Status);
            // The label goes in unencoded because it is one of the four fixed words, which match
            // the .OK, .WARN, .DOWN and .UNKNOWN style rules.
            html.Append("<tr><td class=\"").Append(label).Append("\">").Append(label).Append("</td><td>").Append(E(c.DeviceName))
                .Append("</td><td>").Append(E(c.CheckName)).Append("</td><td>").Append(E(c.Message)).Append("</td><td>")
                .Append(c.Status == CheckStatus.Unknown ? "" : c.SinceUtc.ToString("yyyy-MM-dd HH:mm")).Append("</td></tr>");
        }
        html.Append("</table><h2>Recent changes</h2><table>");
        // Events are shown in the order given; only the first 50 are taken and nothing is sorted
        // here.
        foreach (var e in events.Take(50))
        {
            html.Append("<tr><td>").Append(e.TimeUtc.ToString("yyyy-MM-dd HH:mm")).Append("</td><td>").Append(E(e.DeviceName))
                .Append(" - ").Append(E(e.CheckName)).Append("</td><td class=\"").Append(Label(e.To)).Append("\">")
                .Append(Label(e.From)).Append(" to ").Append(Label(e.To)).Append("</td><td>").Append(E(e.Message)).Append("</td></tr>");
        }
        return html.Append("</table></body></html>").ToString();
    }
}
