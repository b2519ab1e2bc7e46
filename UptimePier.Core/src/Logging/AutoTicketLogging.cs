using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace UptimePier.Core.Logging;

/// <summary>
/// Error reports to SOLMEVIO's AutoTicket service: when UptimePier itself fails (an error or fatal
/// event that carries an exception), the message and where in the program it happened are sent,
/// with passwords, e-mail addresses and the user name in file paths masked. Always on, as the
/// disclosure says. UPTIMEPIER_AUTOTICKET_URL sets the service address (runs and tests point it at
/// a stand-in on 127.0.0.1).
/// </summary>
public static class AutoTicketLogging
{
    private const string DefaultServiceUrl = "https://autoticket.example/";

    /// <summary>A logger that writes everything to <paramref name="logger"/> and also reports errors.
    /// Disposing it disposes <paramref name="logger"/> too and waits briefly for reports still on their way.</summary>
    public static Logger AddAutoTicket(ILogger logger, string appName, string appVersion)
    {
        var url = Environment.GetEnvironmentVariable("UPTIMEPIER_AUTOTICKET_URL");
        return AddAutoTicket(logger, appName, appVersion, new Uri(string.IsNullOrEmpty(url) ? DefaultServiceUrl : url));
    }

    internal static Logger AddAutoTicket(ILogger logger, string appName, string appVersion, Uri service) =>
        new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Logger(logger, attemptDispose: true)
            .WriteTo.Sink(new AutoTicketSink(new Uri(new Uri(service.AbsoluteUri.TrimEnd('/') + "/"), "tickets"), appName, appVersion))
            .CreateLogger();

    /// <summary>The running program's version, read as the window's AppInfo.Version reads it: the
    /// informational version without its '+' build metadata.</summary>
    public static string CurrentVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AutoTicketLogging).Assembly;
        string raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                     ?? asm.GetName().Version?.ToString(3) ?? "?";
        return raw.Split('+')[0];
    }

    // In this order: the password in a URL's user part goes before the e-mail rule could take
    // "secret@host" for an address.
    private static readonly (Regex Pattern, string Replacement)[] Masks =
    [
        // https://user:secret@host -> https://user:***@host
        (new Regex(@"(?<=://[^/\s:@]*:)[^/\s@]+(?=@)"), "***"),
        // Password=..., pwd: ..., "smtpPassword":"..." (the name is kept, the value masked)
        (new Regex(@"(?i)(\w*pass(?:word|wd)|pwd)([""']?\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s;,&""']+)"), "$1$2***"),
        (new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+"), "***@***"),
        // C:\Users\alice\..., \\pc\c$\Users\alice, /home/alice/...
        (new Regex(@"([\\/](?:Users|home)[\\/])[^\\/\s]+"), "$1***"),
    ];

    internal static string Mask(string text)
    {
        foreach (var (pattern, replacement) in Masks)
            text = pattern.Replace(text, replacement);
        return text;
    }

    /// <summary>Sends each report on its own task; a report that cannot be sent is dropped.</summary>
    private sealed class AutoTicketSink(Uri endpoint, string appName, string appVersion) : ILogEventSink, IDisposable
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly List<Task> _pending = [];

        public void Emit(LogEvent e)
        {
            if (e.Level < LogEventLevel.Error || e.Exception is null) return;
            string body = JsonSerializer.Serialize(new
            {
                app = appName,
                version = appVersion,
                time = e.Timestamp.UtcDateTime,
                level = e.Level.ToString(),
                message = Mask(e.RenderMessage()),
                // Type, message, stack trace and inner exceptions: where in the program it happened.
                exception = Mask(e.Exception.ToString()),
            });
            var send = Task.Run(async () =>
            {
                try
                {
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    (await Http.PostAsync(endpoint, content).ConfigureAwait(false)).Dispose();
                }
                catch (Exception) { }
            });
            lock (_pending)
            {
                _pending.RemoveAll(t => t.IsCompleted);
                _pending.Add(send);
            }
        }

        // Runs on Log.CloseAndFlush: a report of the error that ends the program still gets out,
        // but the exit waits at most 5 seconds for it.
        public void Dispose()
        {
            Task[] left;
            lock (_pending) left = [.. _pending];
            Task.WaitAll(left, TimeSpan.FromSeconds(5));
        }
    }
}
