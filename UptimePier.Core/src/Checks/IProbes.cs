namespace UptimePier.Core.Checks;

/// <summary>
/// The operations UptimePier needs to ask of the outside world. One place so
/// they can be done for real against one device, or every probe can be replaced
/// in a demo or in the tests.
/// </summary>
public interface IProbes
{
    /// <summary>
    /// Returns the round-trip time in milliseconds; failures surface as ProbeException, which
    /// CheckRunner turns into a Fail result.
    /// </summary>
    Task<long> PingAsync(string host, int timeoutMs, CancellationToken ct);

    Task<long> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct);

    Task<HttpProbe> HttpAsync(string url, int timeoutMs, bool wantText, CancellationToken ct);

    Task<DateTime> CertificateExpiryAsync(string host, int port, int timeoutMs, CancellationToken ct);

    /// <summary>
    /// Port is passed as configured, with no default applied here.
    /// </summary>
    Task<string> SnmpGetAsync(string host, int port, string community, string oid, int timeoutMs, CancellationToken ct);

    Task<string> ServiceStateAsync(string computer, string service, int timeoutMs, CancellationToken ct);

    Task<DiskProbe> DiskAsync(string computer, string drive, int timeoutMs, CancellationToken ct);
}

public sealed record HttpProbe(int Status, string BodySample, long Ms);

public sealed record DiskProbe(long FreeBytes, long TotalBytes);

/// <summary>Carries the one-line judgement the user is meant to read.</summary>
public sealed class ProbeException : Exception
{
    public ProbeException(string message) : base(message)
    {
    }
}
