using UptimePier.Core.Model;

namespace UptimePier.Core.Checks;

/// <summary>Runs one check against one device; can be swapped for a fake in tests.</summary>
public interface ICheckRunner
{
    /// <summary>
    /// nowUtc is passed in so tests can set the time.
    /// </summary>
    Task<CheckResult> RunAsync(Device device, CheckDef check, DateTime nowUtc, CancellationToken ct);
}

/// <summary>
/// The actual network work, behind an interface so the runner (and everything above it) is testable
/// without a network: tests hand the runner canned probe answers.
/// </summary>
public interface IProbes
{
    /// <returns>Round-trip time in ms</returns>
    Task<long> PingAsync(string host, int timeoutMs, CancellationToken ct);
    /// <returns>TCP-connect time in ms</returns>
    Task<long> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct);
    /// <summary>
    /// wantBody false spares reading the response body when only the status is needed.
    /// </summary>
    Task<HttpProbe> HttpAsync(string url, int timeoutMs, bool wantBody, CancellationToken ct);
    /// <returns>The server certificate's expiry date (UTC)</returns>
    Task<DateTime> CertificateExpiryAsync(string host, int port, int timeoutMs, CancellationToken ct);
    /// <returns>The service state, e.g. "Running", "Stopped", "Paused"</returns>
    Task<string> ServiceStateAsync(string host, string serviceName, int timeoutMs, CancellationToken ct);
    /// <summary>
    /// The drive is given as a plain string and passed to the probe unchanged.
    /// </summary>
    Task<DiskProbe> DiskAsync(string host, string drive, int timeoutMs, CancellationToken ct);
    /// <returns>The single textual value the OID answered with, as typed by SNMP (octet string, integer, timeticks...)</returns>
    Task<string> SnmpGetAsync(string host, int port, string community, string oid, int timeoutMs, CancellationToken ct);
}
