/*
 * Shared test helpers. FakeProbes returns fixed answers chosen only by the start of the host name.
 * CliRun gives each test instance its own data folder and runs CliApp.RunAsync against it, with
 * captured output, a fixed clock and the free edition forced. Test classes inherit CliRun, and
 * FakeProbes is used unless a caller passes false.
 */
using UptimePier.Cli;
using UptimePier.Core.Checks;

namespace UptimePier.Tests;

/// <summary>Answers every probe at once: a host starting with "down" fails, one starting with "boom" throws something unexpected.</summary>
public sealed class FakeProbes : IProbes
{
    /// <summary>
    /// Increased with Interlocked, so probe calls running at the same time are all counted.
    /// </summary>
    public int Calls;

    /// <summary>
    /// The methods are not async, so the exceptions are thrown at the call itself rather than
    /// through a faulted Task. A host starting with "down" is tested before one starting with
    /// "boom".
    /// </summary>
    private Task<T> Answer<T>(string host, T value)
    {
        Interlocked.Increment(ref Calls);
        if (host.StartsWith("down")) throw new ProbeException("No answer.");
        if (host.StartsWith("boom")) throw new InvalidOperationException("boom");
        return Task.FromResult(value);
    }

    public Task<long> PingAsync(string host, int timeoutMs, CancellationToken ct) => Answer(host, 5L);
    public Task<long> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct) => Answer(host, 3L);
    /// <summary>
    /// The outcome is keyed on the URL's host. The body contains "hello", the text the CLI test's
    /// --expect looks for.
    /// </summary>
    public Task<HttpProbe> HttpAsync(string url, int timeoutMs, bool wantText, CancellationToken ct) => Answer(new Uri(url).Host, new HttpProbe(200, "hello there", 4));
    public Task<DateTime> CertificateExpiryAsync(string host, int port, int timeoutMs, CancellationToken ct) => Answer(host, new DateTime(2031, 1, 1));
    public Task<string> SnmpGetAsync(string host, int port, string community, string oid, int timeoutMs, CancellationToken ct) => Answer(host, "42");
    public Task<string> ServiceStateAsync(string computer, string service, int timeoutMs, CancellationToken ct) => Answer(computer, "Running");
    public Task<DiskProbe> DiskAsync(string computer, string drive, int timeoutMs, CancellationToken ct) => Answer(computer, new DiskProbe(50, 100));
}

/// <summary>A fresh data folder per test, and the command line run against it as the program runs it.</summary>
public abstract class CliRun : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "uptimepier-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static, so the value is taken once per process and shared by every test.
    /// </summary>
    protected static readonly DateTime Now = DateTime.UtcNow;
    protected readonly FakeProbes Probes = new();

    protected CliRun() => Directory.CreateDirectory(Root);

    /// <summary>
    /// The short form runs with no cancellation and with FakeProbes.
    /// </summary>
    protected async Task<(int Code, string Out, string Err)> Cli(params string[] args) => await Cli(args, default, true);

    protected async Task<(int Code, string Out, string Err)> Cli(string[] args, CancellationToken ct, bool probes)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // Passing null for probes leaves the app's own probes in place, and paidOverride false
        // forces the free edition.
        int code = await CliApp.RunAsync(args, output, error, ct, Root, Now, probes ? Probes : null, paidOverride: false);
        return (code, output.ToString(), error.ToString());
    }

    protected string File(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        // A locked leftover file must not fail the test, so an IOException is ignored.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
