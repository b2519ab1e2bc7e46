using System.Net;
using UptimePier.Core.Checks;
using UptimePier.Core.Config;
using UptimePier.Core.Dashboard;
using UptimePier.Core.Model;
using UptimePier.Core.Monitoring;
using Xunit;

namespace UptimePier.Tests;

public sealed class CheckRunnerTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(200, "", "", Level.Ok)]
    [InlineData(404, "", "", Level.Fail)]
    [InlineData(200, "Hello world", "WORLD", Level.Ok)]
    [InlineData(200, "Hello", "world", Level.Fail)]
    public void Http(int status, string body, string expect, Level level)
        => Assert.Equal(level, CheckRunner.EvaluateHttp(new CheckDef { ExpectText = expect }, new HttpProbe(status, body, 1)).Level);

    [Theory]
    [InlineData(30.0, Level.Ok)]
    [InlineData(29.9, Level.Warn)]
    [InlineData(0, Level.Fail)]
    public void Certificate(double daysLeft, Level level)
        => Assert.Equal(level, CheckRunner.EvaluateCertificate(new CheckDef { WarnDays = 30 }, Now.AddDays(daysLeft), Now).Level);

    [Theory]
    [InlineData(15, 100, Level.Ok)]
    [InlineData(14, 100, Level.Warn)]
    [InlineData(46, 1000, Level.Warn)]
    [InlineData(4, 100, Level.Fail)]
    [InlineData(1, 0, Level.Fail)]
    public void Disk(long free, long total, Level level)
        => Assert.Equal(level, CheckRunner.EvaluateDisk(new CheckDef(), new DiskProbe(free, total)).Level);

    [Theory]
    [InlineData(null, null, "abc", Level.Ok)]
    [InlineData(1.0, 5.0, "5", Level.Ok)]
    [InlineData(1.0, null, "0.5", Level.Fail)]
    [InlineData(null, 5.0, "5.5", Level.Fail)]
    [InlineData(1.0, null, "abc", Level.Fail)]
    public void Snmp_bounds(double? min, double? max, string raw, Level level)
        => Assert.Equal(level, CheckRunner.EvaluateSnmp(new CheckDef { SnmpMin = min, SnmpMax = max }, raw).Level);

    [Fact]
    public async Task Service_state_and_the_unexpected_are_failures_never_throws()
    {
        Assert.Equal("Spooler is stopped", CheckRunner.EvaluateService(new CheckDef { ServiceName = "Spooler" }, "Stopped").Message);
        var r = await new CheckRunner(new FakeProbes()).RunAsync(new Device { Host = "boom.lan" }, new CheckDef { Kind = CheckKind.Ping }, Now, default);
        Assert.Equal(Level.Fail, r.Level);
        Assert.Contains("unexpected problem", r.Message);
    }
}

public sealed class SnmpAndHostTests
{
    private static byte[] T(byte tag, params byte[][] parts)
    {
        var value = parts.SelectMany(p => p).ToArray();
        return [tag, (byte)value.Length, .. value];
    }

    private static byte[] Response(int id, byte[] value, byte pduTag = 0xA2) => T(0x30, T(2, [1]), T(4, "public"u8.ToArray()),
        T(pduTag, T(2, [(byte)id]), T(2, [0]), T(2, [0]), T(0x30, T(0x30, T(6, [0x2B, 6, 1, 2, 1, 1, 3, 0]), value))));

    [Fact]
    public void Replies_are_parsed_and_bad_ones_refused()
    {
        Assert.Equal("256", Snmp.ParseResponse(Response(7, T(0x43, [1, 0])), 7));
        Assert.Equal("-1", Snmp.ParseResponse(Response(7, T(2, [0xFF])), 7));
        Assert.Equal("printer", Snmp.ParseResponse(Response(7, T(4, "printer"u8.ToArray())), 7));
        Assert.Contains("another request", Assert.Throws<ProbeException>(() => Snmp.ParseResponse(Response(8, T(2, [1])), 7)).Message);
        Assert.Contains("no such object", Assert.Throws<ProbeException>(() => Snmp.ParseResponse(Response(7, T(0x80)), 7)).Message);
        Assert.Contains("unexpected", Assert.Throws<ProbeException>(() => Snmp.ParseResponse(Response(7, T(2, [1]), 0xA0), 7)).Message);
        Assert.Contains("could not be read", Assert.Throws<ProbeException>(() => Snmp.ParseResponse(Response(7, T(2, [1])).Take(20).ToArray(), 7)).Message);
    }

    [Fact]
    public void A_request_carries_the_id_community_and_oid()
    {
        var request = Snmp.BuildGetRequest(300, "public", ".1.3.6.1.2.1.1.3.0");
        Assert.Equal(T(0x30, T(2, [1]), T(4, "public"u8.ToArray()), T(0xA0, T(2, [1, 0x2C]), T(2, [0]), T(2, [0]),
            T(0x30, T(0x30, T(6, [0x2B, 6, 1, 2, 1, 1, 3, 0]), T(5))))), request);
    }

    [Theory]
    [InlineData("1.3.6.1.2.1.1.3.0", true)]
    [InlineData(".1.3.6", true)]
    [InlineData("2.999.1", true)]
    [InlineData("1.40", false)]
    [InlineData("3.1", false)]
    [InlineData("1", false)]
    [InlineData("1..3", false)]
    [InlineData("1.3.1234567890", false)]
    public void Oids(string oid, bool ok) => Assert.Equal(ok, Snmp.IsValidOid(oid));

    [Fact]
    public void Host_lists_keep_the_first_spelling_and_report_what_is_not_a_host()
    {
        var (hosts, skipped) = HostList.Parse("a.lan;b.lan\r\n\tA.LAN # note\n#c.lan\n bad host ,, fe80::1\n");
        Assert.Equal(["a.lan", "b.lan", "fe80::1"], hosts);
        Assert.Equal(["bad host"], skipped);
        Assert.False(HostList.TryReadFile("/nonexistent/list.txt", out _, out var error));
        Assert.Equal("That file could not be read.", error);
    }
}

public sealed class DashboardServerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uptimepier-dash-" + Guid.NewGuid().ToString("N"));
    private readonly AppSettings _settings = new() { DashboardPort = CliTests.FreePort(), DashboardKey = "0123456789abcdef0123" };
    private readonly StatusStore _status;
    private readonly DashboardServer _server;

    public DashboardServerTests()
    {
        _status = new StatusStore(Path.Combine(_root, "status.json"));
        _server = new DashboardServer(() => _settings, _status, new EventStore(Path.Combine(_root, "events.jsonl")));
    }

    private async Task<HttpResponseMessage> Get(string path, string? cookie = null, HttpMethod? method = null)
    {
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, $"http://localhost:{_settings.DashboardPort}{path}");
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return await http.SendAsync(request);
    }

    [Fact]
    public async Task Status_codes_follow_the_heartbeat()
    {
        Assert.Null(_server.Start());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Get("/healthz")).StatusCode);
        _status.Save(new MonitorStatus { HeartbeatUtc = DateTime.UtcNow, Checks = [new CheckState { DeviceName = "<b>x</b>", Status = CheckStatus.Down }] });
        Assert.Equal(HttpStatusCode.OK, (await Get("/healthz")).StatusCode);
        var page = await (await Get("/")).Content.ReadAsStringAsync();
        Assert.Contains("&lt;b&gt;x&lt;/b&gt;", page);
        Assert.DoesNotContain("<script", page);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/nothing")).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Get("/", method: HttpMethod.Post)).StatusCode);
    }

    [Fact]
    public async Task On_the_network_the_key_is_needed_and_planted_as_a_cookie()
    {
        _settings.DashboardAllInterfaces = true;
        Assert.Null(_server.Start());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/api/status?key=wrong")).StatusCode);
        var ok = await Get("/api/status?key=" + _settings.DashboardKey);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.StartsWith("uptimepier_key=" + _settings.DashboardKey, ok.Headers.GetValues("Set-Cookie").Single());
        Assert.Equal(HttpStatusCode.OK, (await Get("/api/status", "uptimepier_key=" + _settings.DashboardKey)).StatusCode);
        Assert.False(DashboardServer.KeyMatches("short", "short"));
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
