using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace UptimePier.Core.Checks;

/// <summary>
/// The probe methods: ICMP, TCP, HTTP, the server certificate, the state of a
/// service, the free space of a drive (locally or over CIM from a remote Windows
/// computer), and SNMP. Every method checks the host with
/// <see cref="IsValidHost"/> before using it.
/// </summary>
public sealed partial class Probes : IProbes
{
    // One handler for the app's life: HttpMessageHandler lifecycle and socket
    // reuse matter once the checker probes every minute instead of once per run.
    // No client-wide timeout: each call's own token carries the probe timeout.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
        // A dead endpoint must fail fast enough to leave room for the overall
        // probe timeout instead of silently consuming all of it in connect.
        ConnectTimeout = TimeSpan.FromSeconds(30),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    // A computer name, a DNS name, or an IPv4/IPv6 literal. Deliberately no
    // whitespace, quotes, or shell metacharacters: the host gets pasted into
    // a PowerShell -ComputerName argument.
    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9\-\.]{0,251}[A-Za-z0-9])?$|^\[?[0-9A-Fa-f:\.]{2,45}\]?$")]
    private static partial Regex HostPattern();

    /// <summary>
    /// One letter and a colon, nothing more: "C:" or "d:" pass, "C:\" or "CD:" do not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:$")]
    private static partial Regex DrivePattern();

    /// <summary>
    /// The host is trimmed before matching, so " db01 " passes; callers use host.Trim() from here
    /// on, never the raw string.
    /// </summary>
    public static bool IsValidHost(string host) =>
        !string.IsNullOrWhiteSpace(host) && HostPattern().IsMatch(host.Trim());

    /// <summary>
    /// Null gives false instead of throwing, and surrounding spaces are ignored.
    /// </summary>
    public static bool IsValidDrive(string drive) =>
        drive is not null && DrivePattern().IsMatch(drive.Trim());

    private static void RequireHost(string host)
    {
        if (!IsValidHost(host))
            throw new ProbeException("The address is not a valid host name or IP address.");
    }

    /// <summary>
    /// Returns the round-trip time in ms. Any status other than Success, a timeout included,
    /// becomes a ProbeException; cancellation through ct is passed through unchanged.
    /// </summary>
    public async Task<long> PingAsync(string host, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        try
        {
            using var ping = new Ping();
            // SendPingAsync takes no CancellationToken; WaitAsync stops the app
            // waiting and just ignores the late reply.
            var reply = await ping.SendPingAsync(host.Trim(), timeoutMs).WaitAsync(ct).ConfigureAwait(false);
            if (reply.Status != IPStatus.Success)
                throw new ProbeException($"No ping reply ({reply.Status}).");
            return reply.RoundtripTime;
        }
        catch (PingException ex)
        {
            // The real reason ("No such host is known") is the inner
            // SocketException — never show the wrapper's message.
            throw new ProbeException("Ping failed: " + (ex.InnerException?.Message ?? ex.Message));
        }
        catch (SocketException ex)
        {
            throw new ProbeException("Ping failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the connect time in ms. The TimeoutException comes from WaitAsync, not from the
    /// socket; cancellation through ct propagates as OperationCanceledException.
    /// </summary>
    public async Task<long> TcpAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        if (port is < 1 or > 65535)
            throw new ProbeException("The port number is not valid.");

        var sw = Stopwatch.StartNew();
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host.Trim(), port, ct)
                .AsTask().WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct).ConfigureAwait(false);
            return sw.ElapsedMilliseconds;
        }
        catch (TimeoutException)
        {
            // Whole seconds, truncated: 2500 ms reads as 2 s.
            throw new ProbeException($"No connection to port {port} within {timeoutMs / 1000} s.");
        }
        catch (SocketException ex)
        {
            throw new ProbeException($"Port {port} did not accept a connection ({ex.SocketErrorCode}).");
        }
    }

    /// <summary>
    /// Any status code is returned, 404 and 500 included. Only a bad URL, a transport failure or
    /// the timeout throws, and that one timeout covers the headers and the body sample.
    /// </summary>
    public async Task<HttpProbe> HttpAsync(
        string url, int timeoutMs, bool wantBody, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ProbeException("The address must start with http:// or https://.");
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The source is linked, so the caller's cancel still applies and the catch below can tell
        // it apart from this timeout.
        cts.CancelAfter(timeoutMs);

        var sw = Stopwatch.StartNew();
        try
        {
            // ResponseHeadersRead: the status code arrives before the body, so a
            // content probe never downloads a whole page it will not look at.
            using HttpResponseMessage response = await Http
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);

            string sample = "";
            if (wantBody)
            {
                using Stream stream = await response.Content
                    .ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                var buffer = new byte[64 * 1024];
                // ReadAtLeast (not a single Read) so the sample is a full 64 KB
                // whenever the page is at least that long.
                int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cts.Token)
                    .ConfigureAwait(false);
                // A page shorter than 64 KB gives a smaller read and no exception. A multibyte
                // character cut at byte 65,536 decodes as U+FFFD.
                sample = Encoding.UTF8.GetString(buffer, 0, read);
            }

            return new HttpProbe((int)response.StatusCode, sample, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only this probe's own timeout lands here; the filter lets cancellation through ct
            // pass unchanged.
            throw new ProbeException($"No answer within {timeoutMs / 1000} s.");
        }
        catch (HttpRequestException ex)
        {
            throw new ProbeException("The request failed: " + (ex.InnerException?.Message ?? ex.Message));
        }
        catch (IOException ex)
        {
            throw new ProbeException("The connection broke while reading the page: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns NotAfter in UTC. The chain is never validated, so an untrusted or expired
    /// certificate still yields its date.
    /// </summary>
    public async Task<DateTime> CertificateExpiryAsync(
        string host, int port, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        if (port is < 1 or > 65535)
            throw new ProbeException("The port number is not valid.");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        try
        {
            using var client = new TcpClient();
            // The connect and the handshake share the one timeout from cts.
            await client.ConnectAsync(host.Trim(), port, cts.Token).ConfigureAwait(false);

            // Captured in the validation callback; the property read after the
            // handshake stays as a fallback.
            X509Certificate2? remote = null;
            try
            {
                using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
                    // Accept the certificate whatever it is — an internal CA or an
                    // expired cert is exactly what an expiry check must be able to
                    // read.
                    userCertificateValidationCallback: (_, cert, _, _) =>
                    {
                        if (cert is not null)
                            remote = new X509Certificate2(cert);
                        return true;
                    });

                await ssl.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions { TargetHost = host.Trim() },
                    cts.Token).ConfigureAwait(false);
                remote ??= ssl.RemoteCertificate is null
                    ? null
                    : new X509Certificate2(ssl.RemoteCertificate);
                if (remote is null)
                    throw new ProbeException("The server sent no certificate.");
                // The DateTime is read before finally disposes remote.
                return remote.NotAfter.ToUniversalTime();
            }
            finally
            {
                remote?.Dispose();
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ProbeException($"No answer within {timeoutMs / 1000} s.");
        }
        catch (SocketException ex)
        {
            throw new ProbeException($"Port {port} did not accept a connection ({ex.SocketErrorCode}).");
        }
        catch (AuthenticationException ex)
        {
            throw new ProbeException("The TLS handshake failed: " + ex.Message);
        }
        catch (IOException ex)
        {
            throw new ProbeException("The connection broke: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the status name, such as "Running" or "Stopped". The query runs on the thread pool
    /// because ServiceController reads synchronously.
    /// </summary>
    public async Task<string> ServiceStateAsync(
        string host, string serviceName, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        if (string.IsNullOrWhiteSpace(serviceName))
            throw new ProbeException("No service name is set.");

        var op = Task.Run(() =>
        {
            try
            {
                // The local machine is addressed as "." rather than by its name.
                using var ctl = new ServiceController(serviceName.Trim(),
                    IsLocal(host) ? "." : host.Trim());
                return ctl.Status.ToString();
            }
            catch (InvalidOperationException ex)
            {
                throw new ProbeException("The service could not be read: " +
                    (ex.InnerException?.Message ?? ex.Message));
            }
            catch (Win32Exception ex)
            {
                throw new ProbeException("The service could not be read: " + ex.Message);
            }
        });
        // The wait is at least 15 s, so a 5000 ms timeout still waits 15,000 ms. After a timeout
        // the query thread keeps running until the SCM answers.
        try
        {
            // The SCM has no cancellation, so stop waiting instead.
            return await op.WaitAsync(
                TimeSpan.FromMilliseconds(Math.Max(timeoutMs, 15_000)), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new ProbeException("The service query timed out.");
        }
    }

    /// <summary>
    /// Returns free and total space in bytes. For a local drive, AvailableFreeSpace is the space
    /// open to this process's user.
    /// </summary>
    public async Task<DiskProbe> DiskAsync(
        string host, string drive, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        if (!IsValidDrive(drive))
            throw new ProbeException("The drive must be a letter and a colon, like C:.");

        // Normalised to the upper-case "C:" form for both DriveInfo and the CIM filter.
        drive = drive.Trim().ToUpperInvariant();
        if (IsLocal(host))
        {
            // DriveInfo, not PowerShell: no process start for a local drive.
            try
            {
                var info = new DriveInfo(drive);
                return new DiskProbe(info.AvailableFreeSpace, info.TotalSize);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                throw new ProbeException("The drive could not be read: " + ex.Message);
            }
        }

        // Win32_LogicalDisk over CIM. One -EncodedCommand string avoids guessing
        // how to quote host/drive as separate argv tokens.
        string script =
            $"$d = Get-CimInstance -ClassName Win32_LogicalDisk -ComputerName '{host.Trim()}' " +
            $"-Filter \"DeviceID='{drive}'\" -ErrorAction Stop; " +
            "\"$($d.FreeSpace) $($d.Size)\"";
        // The script prints "<free> <size>" on one line. When no drive matches, $d is null and the
        // output is a lone space.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -EncodedCommand takes Base64 of UTF-16LE, hence Encoding.Unicode. HostPattern and
        // DrivePattern admit no quote character, so neither value can end the quoted strings in
        // the script.
        foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                                      "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
        {
            psi.ArgumentList.Add(a);
        }

        Process p = Process.Start(psi) ??
            throw new ProbeException("PowerShell could not be started.");
        try
        {
            // Generous floor: starting powershell.exe and reaching the host
            // take time.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Floor of 20 s: a 3000 ms timeout becomes 20,000 ms, while 60,000 stays 60,000.
            cts.CancelAfter(Math.Max(timeoutMs, 20_000));
            // Both pipes are drained while the process runs; reading them only after exit could
            // stall if the child fills a pipe buffer.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync(cts.Token);
            Task<string> stderr = p.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole tree is killed, so no PowerShell child outlives the probe, also when the
                // caller cancelled.
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already exited */ }
                if (ct.IsCancellationRequested) throw;
                throw new ProbeException("The disk query timed out.");
            }

            string output = (await stdout).Trim();
            string[] parts = output.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A zero exit code, exactly two numbers and a positive size are all required. The lone
            // space from a missing drive fails the length test.
            if (p.ExitCode != 0 || parts.Length != 2 ||
                !long.TryParse(parts[0], out long free) || !long.TryParse(parts[1], out long total) || total <= 0)
            {
                throw new ProbeException(
                    "The disk could not be read from that computer (access denied, offline, or no such drive).");
            }
            await stderr;
            return new DiskProbe(free, total);
        }
        finally
        {
            p.Dispose();
        }
    }

    /// <summary>
    /// A port of 0 or below selects 161, the SNMP default; anything above 65535 is rejected.
    /// </summary>
    public Task<string> SnmpGetAsync(
        string host, int port, string community, string oid, int timeoutMs, CancellationToken ct)
    {
        RequireHost(host);
        if (port > 65535)
            throw new ProbeException("The port number is not valid.");
        return Snmp.GetAsync(host.Trim(),
            port <= 0 ? 161 : port, community, oid, timeoutMs, ct);
    }

    /// <summary>
    /// Matches localhost, the loopback literals and this machine's name, ignoring case. Any other
    /// name that resolves here counts as remote.
    /// </summary>
    public static bool IsLocal(string host)
    {
        string h = host.Trim();
        return h.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               h == "127.0.0.1" || h == "::1" || h == "[::1]" ||
               h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }
}
