/*
 * Runs one configured check against one device by picking the probe that matches the check kind
 * and turning its raw reading into an Ok, Warn or Fail result through a static evaluator. RunAsync
 * times the whole call, clamps the timeout and turns probe failures and unexpected exceptions into
 * Fail results. Cancellation that the caller requested is rethrown instead. The evaluators are
 * public and static, so they hold no state and depend only on the check definition and the probe
 * reading.
 */
using UptimePier.Core.Model;
using Serilog;

namespace UptimePier.Core.Checks;

/// <summary>Runs one check against one device. Never throws: a failed check is a normal result.</summary>
public sealed class CheckRunner : ICheckRunner
{
    private readonly IProbes _probes;

    public CheckRunner(IProbes probes)
    {
        _probes = probes;
    }

    public async Task<CheckResult> RunAsync(Device device, CheckDef check, DateTime nowUtc, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Clamps the configured seconds to 1..120 before converting to milliseconds, so 0 becomes
        // 1000 ms and 300 becomes 120000 ms.
        int timeoutMs = Math.Clamp(check.TimeoutSeconds, 1, 120) * 1000;

        try
        {
            var r = await RunCoreAsync(device, check, nowUtc, timeoutMs, ct).ConfigureAwait(false);
            // A duration the probe measured itself is kept; the stopwatch is used only when the
            // result carries zero or less, as every evaluator except HTTP, ping and TCP returns.
            return r with { DurationMs = r.DurationMs > 0 ? r.DurationMs : clock.ElapsedMilliseconds };
        }
        catch (ProbeException ex)
        {
            // The ProbeException message is the one-line judgement meant for the user, so it
            // becomes the failure text unchanged.
            return CheckResult.Fail(ex.Message, clock.ElapsedMilliseconds, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token escapes; an OperationCanceledException
            // raised while that token is not cancelled falls to the handler below and becomes a
            // Fail.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Check.Unexpected {Kind}", check.Kind);
            return CheckResult.Fail("UptimePier hit an unexpected problem running this check (it was reported to SOLMEVIO).", clock.ElapsedMilliseconds, "");
        }
    }

    private async Task<CheckResult> RunCoreAsync(Device d, CheckDef c, DateTime now, int timeoutMs, CancellationToken ct)
    {
        switch (c.Kind)
        {
            case CheckKind.Ping:
            {
                long ms = await _probes.PingAsync(d.Host, timeoutMs, ct).ConfigureAwait(false);
                return CheckResult.Ok($"Replied in {ms} ms", ms, $"{ms} ms");
            }
            case CheckKind.Tcp:
            {
                long ms = await _probes.TcpAsync(d.Host, c.Port, timeoutMs, ct).ConfigureAwait(false);
                return CheckResult.Ok($"Port {c.Port} open ({ms} ms)", ms, $"{ms} ms");
            }
            case CheckKind.Http:
            {
                // Body text is requested only when an expected text is configured, because
                // EvaluateHttp reads the body only in that case.
                var h = await _probes.HttpAsync(c.Url!, timeoutMs, c.ExpectText.Length > 0, ct).ConfigureAwait(false);
                return EvaluateHttp(c, h);
            }
            case CheckKind.Certificate:
            {
                // A port of zero or below falls back to 443.
                var expiry = await _probes.CertificateExpiryAsync(d.Host, c.Port > 0 ? c.Port : 443, timeoutMs, ct).ConfigureAwait(false);
                return EvaluateCertificate(c, expiry, now);
            }
            case CheckKind.WindowsService:
            {
                string state = await _probes.ServiceStateAsync(d.Host, c.ServiceName, timeoutMs, ct).ConfigureAwait(false);
                return EvaluateService(c, state);
            }
            case CheckKind.DiskSpace:
            {
                var disk = await _probes.DiskAsync(d.Host, c.Drive, timeoutMs, ct).ConfigureAwait(false);
                return EvaluateDisk(c, disk);
            }
            case CheckKind.Snmp:
            {
                string value = await _probes.SnmpGetAsync(d.Host, c.Port, c.Community, c.Oid, timeoutMs, ct).ConfigureAwait(false);
                return EvaluateSnmp(c, value);
            }
            default:
                return CheckResult.Fail("This kind of check is not known to this version.", 0, "");
        }
    }

    public static CheckResult EvaluateHttp(CheckDef c, HttpProbe p)
    {
        // Both status bounds are inclusive: with 200-299, 299 passes while 301 fails and reports
        // "301" as its value.
        if (p.Status < c.MinStatus || p.Status > c.MaxStatus)
        {
            return CheckResult.Fail($"HTTP {p.Status} (expected {c.MinStatus}-{c.MaxStatus})", p.Ms, p.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (c.ExpectText.Length > 0 && !p.BodySample.Contains(c.ExpectText, StringComparison.OrdinalIgnoreCase))
        {
            return CheckResult.Fail($"HTTP {p.Status}, but the page does not contain the expected text", p.Ms, p.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return CheckResult.Ok($"HTTP {p.Status} in {p.Ms} ms", p.Ms, $"{p.Ms} ms");
    }

    public static CheckResult EvaluateCertificate(CheckDef c, DateTime expiresUtc, DateTime nowUtc)
    {
        // Floor drops partial days, so 2.9 days left counts as 2; the expired branch below does
        // not use this figure.
        int left = (int)Math.Floor((expiresUtc - nowUtc).TotalDays);
        string detail = $"{left} days left (expires {expiresUtc:yyyy-MM-dd})";

        if (expiresUtc <= nowUtc)
        {
            return CheckResult.Fail($"Certificate expired on {expiresUtc:yyyy-MM-dd}", 0, "expired");
        }
        // With WarnDays 14, exactly 14 days left is Ok and 13 is Warn.
        if (left >= c.WarnDays)
        {
            return CheckResult.Ok(detail, 0, $"{left} days");
        }
        return CheckResult.Warn(detail, 0, $"{left} days");
    }

    public static CheckResult EvaluateService(CheckDef c, string state)
    {
        // Any state other than Running, compared case-insensitively, fails, with the state
        // lowercased into the message.
        if (!string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase))
        {
            return CheckResult.Fail(c.ServiceName + " is " + state.ToLowerInvariant(), 0, state);
        }
        return CheckResult.Ok(c.ServiceName + " is running", 0, state);
    }

    public static CheckResult EvaluateDisk(CheckDef c, DiskProbe d)
    {
        // This guard also keeps the percentage below from dividing by zero.
        if (d.TotalBytes <= 0)
        {
            return CheckResult.Fail("The drive reports no size.", 0, "");
        }

        // Rounded to whole percent, so 5 GB free of 120 GB (4.17%) becomes 4; with FailFreePercent
        // 5 and WarnFreePercent 15, 4 fails, 10 warns and 15 is Ok.
        int freePercent = (int)Math.Round(100.0 * d.FreeBytes / d.TotalBytes);
        // Dividing by 1024 cubed gives binary gigabytes.
        double freeGb = d.FreeBytes / 1073741824.0;
        double totalGb = d.TotalBytes / 1073741824.0;
        string detail = $"{c.Drive} {freePercent}% free ({freeGb:0.#} GB of {totalGb:0.#} GB)";

        if (freePercent < c.FailFreePercent)
        {
            return CheckResult.Fail(detail, 0, freePercent + "%");
        }
        if (freePercent >= c.WarnFreePercent)
        {
            return CheckResult.Ok(detail, 0, freePercent + "%");
        }
        return CheckResult.Warn(detail, 0, freePercent + "%");
    }

    public static CheckResult EvaluateSnmp(CheckDef c, string raw)
    {
        // No threshold configured: the number only matters to somebody watching it on screen.
        if (c.SnmpMin is null && c.SnmpMax is null)
        {
            return CheckResult.Ok($"{c.Oid} = {Trim(raw)}", 0, Trim(raw));
        }

        // Invariant culture means a decimal point is expected whatever the machine's locale.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
        {
            return CheckResult.Fail($"{c.Oid} = {Trim(raw)} is not a number", 0, Trim(raw));
        }

        // Bounds are exclusive, so a value equal to min or max passes.
        if (c.SnmpMin is { } min && value < min)
        {
            return CheckResult.Fail($"{c.Oid} = {raw}, below {min}", 0, raw);
        }
        if (c.SnmpMax is { } max && value > max)
        {
            return CheckResult.Fail($"{c.Oid} = {raw}, above {max}", 0, raw);
        }
        return CheckResult.Ok($"{c.Oid} = {raw}", 0, raw);
    }

    /// <summary>
    /// Caps display text at 120 characters plus an ellipsis.
    /// </summary>
    private static string Trim(string s) => s.Length > 120 ? s[..120] + "..." : s;
}
