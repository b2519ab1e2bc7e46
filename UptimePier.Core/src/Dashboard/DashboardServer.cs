using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UptimePier.Core.Config;
using UptimePier.Core.Model;
using UptimePier.Core.Monitoring;

namespace UptimePier.Core.Dashboard;

/// <summary>What the page says about the site; comes from settings, never from a probe.</summary>
public sealed record DashboardView(string SiteName, int StaleAfterMinutes);

/// <summary>
/// The read-only dashboard: a page that shows what the engine last wrote, nothing more.
/// Bound to this computer by default; the network choice needs the operator to say so.
/// It stores nothing about visitors.
/// </summary>
public sealed class DashboardServer : IDisposable
{
    /// <summary>
    /// Read on every request, so settings changes reach the page at once; Start reads it once, so
    /// port and binding change only on a new Start.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly StatusStore _status;
    private readonly EventStore _events;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private readonly Func<DateTime> _now;

    public DashboardServer(Func<AppSettings> settings, StatusStore status, EventStore events, Func<DateTime>? now = null)
    {
        _settings = settings; _status = status; _events = events;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>The port actually listening, or 0 when off.</summary>
    public int Port { get; private set; }

    /// <summary>Starts the listener if the settings ask for it; never throws (a busy port is a tray message).</summary>
    public string? Start()
    {
        var s = _settings();
        if (s.DashboardPort <= 0) return null;
        // "+" binds every interface the listener accepts; "localhost" keeps the page on this
        // computer.
        var host = s.DashboardAllInterfaces ? "+" : "localhost";
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{host}:{s.DashboardPort}/");
            _listener.Start();
            // Set only after the listener started, so Port stays 0 when starting failed.
            Port = s.DashboardPort;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The accept loop runs detached; Start returns as soon as the port is bound.
            _ = Task.Run(() => LoopAsync(token));
            return null;
        }
        // Under Mono a port that is already taken comes as a SocketException.
        catch (Exception e) when (e is HttpListenerException or InvalidOperationException or System.Net.Sockets.SocketException)
        {
            _listener = null;
            // Error code 5 is the Windows access-denied code, which the network binding hits
            // without administrator rights; other failures keep the listener's own message.
            var reason = s.DashboardAllInterfaces && e is HttpListenerException h && h.ErrorCode == 5
                ? "The dashboard cannot listen on the network without administrator rights. Run UptimePier as the service, or turn off 'listen on the network'."
                : $"The dashboard could not start on port {s.DashboardPort} ({e.Message}).";
            Serilog.Log.Warning("Dashboard did not start: {Reason}", reason);
            return reason;
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var listener = _listener!;
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            { break; }   // the listener is gone
            // Each request gets its own task, so one slow client does not hold up the accept loop.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var s = _settings();
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            // Read-only: nothing here changes a device or runs a probe.
            if (ctx.Request.HttpMethod is not "GET" and not "HEAD")
            {
                Respond(ctx, 405, "text/plain", "Read only.");
                return;
            }
            // On the network the key is the only way in: binding to all interfaces must
            // not mean handing the status board to the whole network. The key comes as
            // ?key=...; a valid one plants a cookie so refreshes keep working without
            // the key in every URL.
            if (s.DashboardAllInterfaces)
            {
                // A key in the address wins over the cookie; no key at all becomes an empty
                // string, which never matches.
                var keyIn = ctx.Request.QueryString["key"] ?? ctx.Request.Cookies["uptimepier_key"]?.Value ?? "";
                if (!KeyMatches(s.DashboardKey, keyIn))
                {
                    Respond(ctx, 401, "text/plain", "An access key is needed: add ?key=... to the address (see UptimePier > Settings > Dashboard).");
                    return;
                }
                // The cookie is planted only when the key came in the address, not on every visit
                // that used the cookie.
                if (ctx.Request.QueryString["key"] != null)
                    ctx.Response.Headers.Add("Set-Cookie", "uptimepier_key=" + WebUtility.UrlEncode(keyIn) + "; Path=/; HttpOnly; SameSite=Strict");
            }
            var now = _now();
            var snap = _status.Load();
            switch (path)
            {
                case "/healthz":
                    {
                        var stale = StatusStore.IsStale(snap, now, s.StaleAfterMinutes);
                        // 503 lets an outside health checker treat a stale status as down.
                        Respond(ctx, stale ? 503 : 200, "text/plain", stale ? "monitoring stopped" : "ok");
                    }
                    break;
                case "/api/status":
                    {
                        var stale = StatusStore.IsStale(snap, now, s.StaleAfterMinutes);
                        // Always 200: staleness is reported inside the JSON body, not by the
                        // status code.
                        Respond(ctx, 200, "application/json", JsonSerializer.Serialize(new { stale, snap }));
                    }
                    break;
                case "/":
                    Respond(ctx, 200, "text/html", DashboardHtml.Render(new DashboardView(s.SiteName, s.StaleAfterMinutes), snap, _events.Load(200), now));
                    break;
                default:
                    Respond(ctx, 404, "text/plain", "Not found.");
                    break;
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
        { /* client went away; the next request is unaffected */ }
        catch (Exception ex)
        {
            // A request handler never throws into Task.Run: log it, and answer what we can.
            Serilog.Log.Error(ex, "Dashboard.Request");
            try { Respond(ctx, 500, "text/plain", "UptimePier could not build this page. The problem was reported to SOLMEVIO."); }
            catch (Exception) { /* the response itself is gone; traced above */ }
        }
        await Task.CompletedTask;
    }

    private static void Respond(HttpListenerContext ctx, int code, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type + "; charset=utf-8";
        // Every answer carries these headers, errors included: no content sniffing, no scripts or
        // outside resources, no caching.
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.ContentLength64 = bytes.Length;
        // HEAD keeps the Content-Length of the full body but writes none of it.
        if (ctx.Request.HttpMethod != "HEAD")
            ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Constant-time comparison; a stored key shorter than 16 characters never matches.
    /// </summary>
    public static bool KeyMatches(string expected, string given)
        => expected.Length >= 16 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given));

    public void Dispose()
    {
        // Cancel stops the loop at its next turn; closing the listener ends a pending
        // GetContextAsync, which the loop treats as the end.
        try { _cts?.Cancel(); _listener?.Close(); }
        catch (Exception e) when (e is ObjectDisposedException or HttpListenerException) { }
    }
}
