/*
 * Covers the monitoring core. StateMachine decides transitions, due times and uptime from a
 * CheckState, and MonitorEngine runs whole cycles over FakeProbes with a clock the test moves by
 * hand. AlertEngine and AlertDispatcher turn transitions into alerts and deliver them. Time is
 * passed in explicitly throughout, so each case is a fixed trace of results and timestamps with no
 * real waiting. The engine tests write status and events into a temp folder that Dispose deletes.
 */
using UptimePier.Core.Alerts;
using UptimePier.Core.Checks;
using UptimePier.Core.Config;
using UptimePier.Core.Model;
using UptimePier.Core.Monitoring;
using Xunit;

namespace UptimePier.Tests;

public sealed class StateMachineTests
{
    /// <summary>
    /// Every time in these tests is an offset from this fixed UTC base.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly CheckDef _def = new() { FailuresBeforeDown = 2 };

    [Fact]
    public void Flaps_are_suppressed_until_enough_failures_in_a_row()
    {
        var s = new CheckState();
        // The last argument is the reminder period in minutes, as the reminder test at T0+240
        // minutes shows.
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Ok("ok"), _def, T0, 240).Kind);
        // With FailuresBeforeDown 2 the trace runs: fail (1 in a row, None), ok (count reset),
        // fail (1, None), fail (2, WentDown from Up).
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0, 240).Kind);
        StateMachine.Apply(s, CheckResult.Ok("ok"), _def, T0, 240);
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0, 240).Kind);
        var down = StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0.AddMinutes(1), 240);
        Assert.Equal((TransitionKind.WentDown, CheckStatus.Up, CheckStatus.Down), (down.Kind, down.From, down.To));
        Assert.Equal(CheckStatus.Down, s.Status);
        // A warning while down keeps it down; a recovery says so.
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Warn("w"), _def, T0.AddMinutes(2), 240).Kind);
        Assert.Equal(TransitionKind.Recovered, StateMachine.Apply(s, CheckResult.Ok("ok"), _def, T0.AddMinutes(3), 240).Kind);
    }

    [Fact]
    public void Warnings_degrade_and_a_fail_escalates()
    {
        var s = new CheckState { Status = CheckStatus.Up };
        StateMachine.Apply(s, CheckResult.Warn("w"), _def, T0, 240);
        // The first warning changes nothing; the second one in a row gives WentWarning.
        Assert.Equal(TransitionKind.WentWarning, StateMachine.Apply(s, CheckResult.Warn("w"), _def, T0, 240).Kind);
        // A single failure then goes straight to WentDown, even though FailuresBeforeDown is 2.
        Assert.Equal(TransitionKind.WentDown, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0, 240).Kind);
    }

    [Fact]
    public void Reminders_follow_the_last_alert()
    {
        var s = new CheckState { Status = CheckStatus.Down, LastAlertUtc = T0 };
        // Reminders are timed from LastAlertUtc: at 239 minutes nothing happens, and at 240 a
        // StillDown is raised.
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0.AddMinutes(239), 240).Kind);
        Assert.Equal(TransitionKind.StillDown, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0.AddMinutes(240), 240).Kind);
        // A reminder period of 0 turns reminders off, even 500 minutes later.
        Assert.Equal(TransitionKind.None, StateMachine.Apply(s, CheckResult.Fail("x"), _def, T0.AddMinutes(500), 0).Kind);
        // The first result ever is no recovery.
        Assert.Equal(TransitionKind.None, StateMachine.Apply(new CheckState(), CheckResult.Ok("ok"), _def, T0, 240).Kind);
    }

    /// <summary>
    /// Cases: never checked means due. With a 60 s interval, 59 s is not yet due and 60 s is. An
    /// interval of 0 is still not due after 9 s. A last check later than now, as after a clock
    /// moving backwards, counts as due.
    /// </summary>
    [Theory]
    [InlineData(null, 60, 0, true)]
    [InlineData(0, 60, 59, false)]
    [InlineData(0, 60, 60, true)]
    [InlineData(0, 0, 9, false)]
    [InlineData(30, 60, 0, true)]
    public void IsDue(int? lastSecondsAfterT0, int interval, int nowSecondsAfterT0, bool due)
    {
        var s = new CheckState { LastCheckUtc = lastSecondsAfterT0 is int l ? T0.AddSeconds(l) : null };
        Assert.Equal(due, StateMachine.IsDue(s, new CheckDef { IntervalSeconds = interval }, T0.AddSeconds(nowSecondsAfterT0)));
    }

    [Fact]
    public void UptimePercent_counts_known_time_not_down()
    {
        var now = T0.AddDays(10);
        var events = new[]
        {
            new StatusEvent { CheckId = "c", TimeUtc = now.AddHours(-24), To = CheckStatus.Up },
            new StatusEvent { CheckId = "c", TimeUtc = now.AddHours(-4), To = CheckStatus.Down },
            new StatusEvent { CheckId = "other", TimeUtc = now.AddHours(-2), To = CheckStatus.Up },
        };
        // Over the 1-day window, check c is Up from −24 h to −4 h and then Down: 20 of 24 known
        // hours gives 83.33. The event of "other" is ignored.
        Assert.Equal(83.33, StateMachine.UptimePercent(events, new CheckState { CheckId = "c" }, now, 1));
        Assert.Null(StateMachine.UptimePercent([], new CheckState { CheckId = "c" }, now, 1));
        // With no events, an unknown state gives null, but a current Down state gives 0.
        Assert.Equal(0, StateMachine.UptimePercent([], new CheckState { CheckId = "c", Status = CheckStatus.Down }, now, 1));
    }
}

public sealed class MonitorEngineTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uptimepier-engine-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is mutable so a test can move the clock that the engine's Now reads.
    /// </summary>
    private DateTime _now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly List<Alert> _tray = [];

    /// <summary>
    /// Builds an engine over FakeProbes and temp files as the free edition with no device limit.
    /// The tray defaults to appending to _tray.
    /// </summary>
    private MonitorEngine Engine(AppSettings settings, AlertDispatcher? dispatcher = null, Action<Alert>? tray = null) => new(new MonitorEnvironment
    {
        Dispatcher = dispatcher,
        LoadSettings = () => settings,
        Runner = new CheckRunner(new FakeProbes()),
        Status = new StatusStore(Path.Combine(_root, "status.json")),
        Events = new EventStore(Path.Combine(_root, "events.jsonl")),
        Secret = _ => "https://hooks.example/x",
        IsPaid = () => false,
        DeviceLimit = () => null,
        Tray = tray ?? _tray.Add,
        Now = () => _now,
    });

    /// <summary>
    /// FailuresBeforeDown 1 makes a single failed cycle enough to go down.
    /// </summary>
    private static Device Device(string host, params CheckKind[] kinds) => new()
    {
        Name = host, Host = host,
        Checks = kinds.Select(k => new CheckDef { Kind = k, Name = k.ToString(), Port = 80, FailuresBeforeDown = 1 }).ToList(),
    };

    [Fact]
    public async Task A_down_parent_silences_the_devices_other_checks()
    {
        var engine = Engine(new AppSettings { Devices = [Device("down.lan", CheckKind.Ping, CheckKind.Tcp)] });
        await engine.RunCycleAsync(default);
        // Ping and Tcp both fail on down.lan, but only the Ping alert reaches the tray.
        Assert.Equal(["DOWN: down.lan - Ping"], _tray.Select(a => a.Title));
        Assert.All(engine.Snapshot.Checks, c => Assert.Equal(CheckStatus.Down, c.Status));
        // The silenced Tcp check still records its change, which makes two events.
        Assert.Equal(2, new EventStore(Path.Combine(_root, "events.jsonl")).Load().Count);
    }

    [Fact]
    public async Task Alerts_of_a_delivery_that_threw_are_sent_in_a_later_cycle()
    {
        var failing = true;
        var engine = Engine(new AppSettings { Devices = [Device("down.lan", CheckKind.Ping)] },
            new AlertDispatcher(null!, null!, new AlertHistory(Path.Combine(_root, "alerts-sent.json"))),
            a => { if (failing) { failing = false; throw new IOException("The tray is not there yet."); } _tray.Add(a); });
        await engine.RunCycleAsync(default);
        // The failed delivery leaves the tray empty after the first cycle.
        Assert.Empty(_tray);
        _now = _now.AddMinutes(1);
        await engine.RunCycleAsync(default);
        // A cycle one minute later delivers the same DOWN alert.
        Assert.Equal(["DOWN: down.lan - Ping"], _tray.Select(a => a.Title));
    }

    public void Dispose()
    {
        // Files still held open must not fail the test, so an IOException is ignored.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

public sealed class AlertTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(Severity.High, Severity.Medium)]
    [InlineData(Severity.Info, Severity.Low)]
    public void A_warning_goes_one_step_below_its_check_never_under_Low(Severity check, Severity alert)
    {
        // A warning is one step below the check's severity: High gives Medium, while Info is
        // raised to Low.
        var a = AlertEngine.ForTransition(new Transition(TransitionKind.WentWarning, CheckStatus.Up, CheckStatus.Warning),
            new CheckState { Severity = check }, new AlertSettings(), Now);
        Assert.Equal(alert, a!.Severity);
        // With RuleWarning off, no alert is made for a warning.
        Assert.Null(AlertEngine.ForTransition(new Transition(TransitionKind.WentWarning, CheckStatus.Up, CheckStatus.Warning),
            new CheckState(), new AlertSettings { RuleWarning = false }, Now));
    }

    [Fact]
    public async Task The_dispatcher_filters_by_severity_and_sends_the_free_edition_to_the_tray_only()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var dispatcher = new AlertDispatcher(new OkPoster(), null!, new AlertHistory(path));
        var settings = new AlertSettings { MinSeverity = Severity.High, Teams = true };
        var tray = new List<string>();
        Alert Make(AlertRule rule, Severity s, string key) => new() { Rule = rule, Severity = s, Key = key, Title = key };

        // Paid is false and Teams is enabled, while MinSeverity is High.
        var results = await dispatcher.DeliverAsync([Make(AlertRule.Down, Severity.Medium, "low"), Make(AlertRule.Recovered, Severity.Info, "up"),
            Make(AlertRule.Down, Severity.Critical, "crit")], settings, false, _ => "https://hooks.example/x", a => tray.Add(a.Key), Now);
        // The Medium Down alert is dropped, the Info recovery still passes, and "crit" arrives
        // before "up" although the input lists them in the other order.
        Assert.Equal(["crit", "up"], tray);
        // Every delivery in the free edition goes to the tray, even with Teams enabled.
        Assert.All(results, r => Assert.Equal(Core.Licensing.AlertChannel.Tray, r.Channel));
        File.Delete(path);
    }

    private sealed class OkPoster : IHttpPoster
    {
        /// <summary>
        /// Answers 200 to any POST and true to any GET.
        /// </summary>
        public Task<int> PostJsonAsync(string url, string json, CancellationToken ct) => Task.FromResult(200);
        public Task<bool> GetAsync(string url, CancellationToken ct) => Task.FromResult(true);
    }

    [Theory]
    [InlineData("https://hooks.example/x", true)]
    [InlineData("http://hooks.example/x", false)]
    [InlineData(null, false)]
    public void Only_https_webhooks_are_called(string? url, bool ok) => Assert.Equal(ok, AlertDispatcher.IsAcceptableWebhookUrl(url));
}
