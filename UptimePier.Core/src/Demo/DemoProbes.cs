using UptimePier.Core.Checks;

namespace UptimePier.Core.Demo;

/// <summary>
/// Answers for the pretend network of <see cref="DemoData"/> without touching any network. Most
/// answers are healthy; the NAS drops off now and then, the file server's disk and the printer's
/// toner drift into their warning and failure bands, so a demo shows changes and history.
/// </summary>
public sealed class DemoProbes : IProbes
{
    private readonly Random _random = new();

    private bool Chance(double p)
    {
        lock (_random) return _random.NextDouble() < p;
    }

    private int Between(int min, int max)
    {
        lock (_random) return _random.Next(min, max);
    }

    public Task<long> PingAsync(string host, int timeoutMs, CancellationToken ct)
        => host.StartsWith("nas.", StringComparison.OrdinalIgnoreCase) && Chance(0.15)
            ? throw new ProbeException("No ping reply (TimedOut).")
            : Task.FromResult((long)Between(1, 25));

    public Task<long> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct)
        => host.StartsWith("nas.", StringComparison.OrdinalIgnoreCase) && Chance(0.2)
            ? throw new ProbeException($"Port {port} did not accept a connection (ConnectionRefused).")
            : Task.FromResult((long)Between(1, 40));

    public Task<HttpProbe> HttpAsync(string url, int timeoutMs, bool wantText, CancellationToken ct)
        => Task.FromResult(new HttpProbe(Chance(0.05) ? 503 : 200, wantText ? "<h1>Welcome to the demo shop</h1>" : "", Between(40, 400)));

    public Task<DateTime> CertificateExpiryAsync(string host, int port, int timeoutMs, CancellationToken ct)
        => Task.FromResult(DateTime.UtcNow.Date.AddDays(Chance(0.1) ? 12 : 80));

    public Task<string> SnmpGetAsync(string host, int port, string community, string oid, int timeoutMs, CancellationToken ct)
        => Task.FromResult(Between(Chance(0.2) ? 2 : 15, 100).ToString(System.Globalization.CultureInfo.InvariantCulture));

    public Task<string> ServiceStateAsync(string computer, string service, int timeoutMs, CancellationToken ct)
        => Task.FromResult(Chance(0.05) ? "Stopped" : "Running");

    public Task<DiskProbe> DiskAsync(string computer, string drive, int timeoutMs, CancellationToken ct)
    {
        const long total = 2L * 1024 * 1024 * 1024 * 1024;
        return Task.FromResult(new DiskProbe(total / 100 * Between(Chance(0.3) ? 3 : 16, 40), total));
    }
}
