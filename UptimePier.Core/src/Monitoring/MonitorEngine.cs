using Serilog;
using UptimePier.Core.Alerts;
using UptimePier.Core.Config;
using UptimePier.Core.Licensing;
using UptimePier.Core.Model;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// Runs monitoring cycles. Platform-neutral.
///
/// A cycle: read the settings, resolve the states for the checks that are due, run them with
/// bounded parallelism, turn the results into alerts, deliver the alerts best-effort, write the
/// status file, occasionally delete old events, report to the cloud and call the heartbeat.
/// A change made while a cycle is running applies from the next cycle.
/// </summary>
public sealed class MonitorEngine
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(1);

    private readonly MonitorEnvironment _env;
    private readonly Dictionary<string, CheckState> _states = [];
    private readonly object _gate = new();

    private DateTime _started;
    private long _cycles;
    private DateTime _lastPurge = DateTime.MinValue;
    private DateTime _lastHeartbeatCall = DateTime.MinValue;
    private readonly HashSet<string> _deliveryProblems = [];
    private AppSettings? _lastSettings;

    // Alerts that could not be delivered, and when the next attempt may be made. A transition
    // is remembered per check, so without this a delivery problem would never be retried:
    // the next cycle compares equal states and produces nothing.
    private readonly Dictionary<string, (Alert Alert, int Attempts, DateTime Next)> _retry = [];
    private const int MaxDeliveryAttempts = 5;

    public MonitorEngine(MonitorEnvironment env)
    {
        _env = env;
    }

    public MonitorStatus Snapshot { get; private set; } = new();

    private double _tickSeconds = 30;

    /// <summary>Loads states the service saved earlier, so a restart does not forget them.</summary>
    public void Restore()
    {
        var previous = _env.Status.Load();
        if (previous == null)
        {
            return;
        }
        lock (_gate)
        {
            foreach (var s in previous.Checks)
            {
                _states[s.CheckId] = s;
            }
        }
    }

    /// <summary>Runs one cycle.</summary>
    public async Task RunCycleAsync(CancellationToken ct)
    {
        var now = _env.Now();
        if (_started == default)
        {
            _started = now;
        }
        var problems = new List<string>();

        AppSettings settings;
        var loaded = _env.TryLoadSettings == null ? _env.LoadSettings() : _env.TryLoadSettings();
        if (loaded == null)
        {
            Log.Warning("settings.json could not be read; this cycle uses the previous settings");
            if (_lastSettings == null)
            {
                // There is no earlier copy to fall back to, so nothing is checked until a
                // readable file appears.
                return;
            }
            problems.Add("settings.json could not be read right now, so the last known settings are being used.");
        }
        // The settings that are used are stored even when they are the fallback, so a failed read
        // never discards the last good copy.
        settings = loaded ?? _lastSettings!;
        _lastSettings = settings;

        // Limited, not refused: devices up to the allowance carry on and the rest are reported.
        var devices = ActiveDevices(settings, _env.DeviceLimit(), problems);

        var wanted = new Dictionary<string, (Device d, CheckDef c)>();
        foreach (var device in devices)
        {
            foreach (var c in device.Checks.Where(x => x.Enabled))
            {
                wanted[c.Id] = (device, c);
            }
        }

        lock (_gate)
        {
            // Remove states that no longer exist, then make sure every wanted check has one.
            foreach (var key in _states.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                _states.Remove(key);
            }
            foreach (var (key, (device, c)) in wanted)
            {
                // Remember where a state came from, so the tray can still say what it is for.
                if (!_states.TryGetValue(key, out var s))
                {
                    s = new CheckState { CheckId = key, SinceUtc = now };
                    _states[key] = s;
                }
                s.DeviceId = device.Id;
                s.DeviceName = device.DisplayName;
                s.CheckName = c.DisplayName;
                s.Kind = c.Kind;
                s.Severity = c.Severity;
            }
        }

        List<(Device d, CheckDef c)> due;
        lock (_gate)
        {
            // Due is decided once from the states as they are before any check runs, so every
            // check in this cycle sees the same time and the same set.
            due = wanted.Values.Where(w => StateMachine.IsDue(_states[w.c.Id], w.c, now)).ToList();
        }

        var alerts = new List<Alert>();
        // The parallelism is kept between 1 and 200; a zero or negative setting still runs checks
        // one at a time instead of waiting forever.
        using var gate = new SemaphoreSlim(Math.Clamp(settings.MaxParallel, 1, 200));

        async Task RunOneAsync((Device d, CheckDef c) w)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var result = await _env.Runner.RunAsync(w.d, w.c, now, ct).ConfigureAwait(false);

                Transition t;
                CheckState copy;
                lock (_gate)
                {
                    // The state is changed only under the lock and a copy is taken there, so alert
                    // text built afterwards cannot see a later change made by another check.
                    var st = _states[w.c.Id];
                    t = StateMachine.Apply(st, result, w.c, now, settings.Alerts.RemindEveryMinutes);
                    copy = Clone(st);
                }

                if (t.From != t.To)
                {
                    // Being unable to write the event log must not be what stops checking,
                    // alerting or reporting for the cycle.
                    try
                    {
                        _env.Events.Append(new StatusEvent
                        {
                            TimeUtc = now,
                            DeviceId = w.d.Id,
                            DeviceName = w.d.DisplayName,
                            CheckId = w.c.Id,
                            CheckName = w.c.DisplayName,
                            From = t.From,
                            To = t.To,
                            Message = result.Message
                        });
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Only the reason type, never the message: the message is the path,
                        // which names the account running the service.
                        Log.Warning("events.jsonl could not be written ({Type})", ex.GetType().Name);
                    }
                }

                // A check on a device that is itself down says nothing about the thing it
                // names, so it reports nothing: the open alert for the device stands.
                if (t.Kind != TransitionKind.None && !ParentIsDown(w.d, w.c))
                {
                    // A recovery is only announced when the problem itself was.
                    var alert = t.Kind == TransitionKind.Recovered && !copy.ProblemAlerted
                        ? null
                        : AlertEngine.ForTransition(t, copy, settings.Alerts, now);
                    if (t.Kind is TransitionKind.WentDown or TransitionKind.WentWarning)
                    {
                        // Only a problem at or above the configured severity arms the recovery alert.
                        var arms = alert != null && alert.Severity >= settings.Alerts.MinSeverity;
                        lock (_gate)
                        {
                            var current = _states[w.c.Id];
                            // Leaving a warning keeps an earlier arming: a check that went
                            // Warning, was announced, then went Down below the threshold still
                            // owes its recovery. From any other state the flag is set fresh from
                            // this alert.
                            current.ProblemAlerted = t.From == CheckStatus.Warning
                                ? current.ProblemAlerted || arms
                                : arms;
                        }
                    }
                    if (alert != null)
                    {
                        lock (_gate)
                        {
                            _states[w.c.Id].LastAlertUtc = now;
                        }
                        lock (alerts)
                        {
                            alerts.Add(alert);
                        }
                    }
                }
            }
            finally
            {
                gate.Release();
            }
        }

        await Task.WhenAll(due.Select(RunOneAsync)).ConfigureAwait(false);

        // Devices already cut by the device limit are not listed here, because only the active
        // devices are looked at.
        foreach (var d in devices.Where(d => d.Enabled && d.Checks.All(c => !c.Enabled)))
        {
            problems.Add($"{d.DisplayName} has no checks, so nothing is being watched there.");
        }

        await DeliverAsync(alerts, settings, now, ct).ConfigureAwait(false);

        foreach (var p in _deliveryProblems)
        {
            problems.Add(p);
        }

        // A plan limit is announced through the alert channels as well as the status file.
        if (problems.Count > 0 && problems.Any(p =>
                p.StartsWith("The free edition", StringComparison.Ordinal) ||
                p.StartsWith("Your plan", StringComparison.Ordinal)))
        {
            var planProblem = problems.First(p =>
                p.StartsWith("The free", StringComparison.Ordinal) ||
                p.StartsWith("Your plan", StringComparison.Ordinal));
            await DeliverAsync(new List<Alert> { AlertEngine.MonitorProblem(planProblem, now) },
                settings, now, ct).ConfigureAwait(false);
        }

        // The counter grows even when no check was due, so Cycles counts rounds, not checks run.
        _cycles++;
        MonitorStatus status;
        lock (_gate)
        {
            status = new MonitorStatus
            {
                HeartbeatUtc = now,
                StartedUtc = _started,
                Version = _env.Version,
                Cycles = _cycles,
                Problems = problems,
                // Copies, so the cycle writing the next state cannot change what is being saved.
                Checks = _states.Values.OrderBy(s => s.DeviceName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => s.CheckName, StringComparer.OrdinalIgnoreCase)
                    .Select(Clone).ToList()
            };
        }
        Snapshot = status;

        try
        {
            _env.Status.Save(status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the reason type: the message is the path, which names the account.
            Log.Warning("status.json could not be written ({Type})", ex.GetType().Name);
        }

        // With _lastPurge starting at MinValue, the first cycle after a start always purges.
        if (now - _lastPurge > TimeSpan.FromHours(24))
        {
            _lastPurge = now;
            try
            {
                _env.Events.Purge(settings.KeepEventDays, now);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The 24-hour timer is already reset above, so the purge is retried after
                // the next full day.
                Log.Warning("events.jsonl could not be purged ({Type})", ex.GetType().Name);
            }
        }

        // Cloud history: once per cycle.
        try
        {
            // The tick is passed as whole seconds of at least 1; a tick of 0.4 seconds is reported
            // as 1.
            _env.Cloud?.Report(settings.Cloud, _env.CloudAllowed(), status, now,
                (int)Math.Max(1, _tickSeconds), settings.Devices);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("Cloud report failed ({Type})", ex.GetType().Name);
        }

        await CallHeartbeatAsync(now, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The enabled devices, cut to the licensed number when there is a limit; the cut is
    /// reported as a problem.
    /// </summary>
    public static List<Device> ActiveDevices(AppSettings settings, int? limit, List<string> problems)
    {
        var active = settings.Devices.Where(d => d.Enabled).ToList();
        if (limit is int max && active.Count > max)
        {
            problems.Add(DevicePlan.Problem(max, active.Count));
            return active.Take(max).ToList();
        }
        return active;
    }

    private bool ParentIsDown(Device d, CheckDef c)
    {
        // A ping check is the parent itself, so it is never suppressed.
        if (c.Kind == CheckKind.Ping)
        {
            return false;
        }
        lock (_gate)
        {
            // Only a ping whose state is Down counts; a Warning or an unknown ping does not hide
            // the device's other checks.
            return d.Checks.Any(p => p.Kind == CheckKind.Ping && p.Enabled &&
                _states.TryGetValue(p.Id, out var s) && s.Status == CheckStatus.Down);
        }
    }

    private async Task DeliverAsync(List<Alert> alerts, AppSettings settings, DateTime now, CancellationToken ct)
    {
        if (_env.Dispatcher == null)
        {
            foreach (var a in alerts)
            {
                _env.Tray?.Invoke(a);
            }
            return;
        }

        var deliver = new List<Alert>();
        foreach (var a in alerts)
        {
            // An alert whose key is already waiting for a retry is only sent again once its
            // attempt time has come and attempts remain, so a new transition cannot bypass the
            // one-minute spacing.
            if (!_retry.TryGetValue(a.Key, out var pending) ||
                (pending.Attempts < MaxDeliveryAttempts && now >= pending.Next))
            {
                deliver.Add(a);
            }
        }
        // Pending retries are added here without any new transition, which is what makes a failed
        // delivery reach its channel in a later cycle. The key check keeps one alert per key in a
        // single delivery.
        foreach (var (key, pending) in _retry.ToList())
        {
            if (pending.Attempts < MaxDeliveryAttempts && now >= pending.Next && deliver.All(x => x.Key != key))
            {
                deliver.Add(pending.Alert);
            }
        }
        // A message older than two days no longer matters.
        foreach (var key in _retry.Where(kv => now - kv.Value.Alert.TimeUtc > TimeSpan.FromDays(2))
                     .Select(kv => kv.Key).ToList())
        {
            _retry.Remove(key);
        }
        if (deliver.Count == 0)
        {
            return;
        }

        try
        {
            var delivery = await _env.Dispatcher.DeliverAsync(deliver, settings.Alerts,
                _env.IsPaid(), _env.Secret, _env.Tray, now, ct).ConfigureAwait(false);
            foreach (var a in deliver)
            {
                var results = delivery.Where(r => r.AlertKey == a.Key).ToList();
                // No result for an alert counts as done, as does success on any one channel; only
                // an alert that every reporting channel rejected is kept for another attempt.
                if (results.Count == 0 || results.Any(r => r.Ok))
                {
                    _retry.Remove(a.Key);
                }
                else
                {
                    CountFailedAttempt(a, now);
                }
            }
            var failed = delivery.Where(r => !r.Ok).Select(r => r.Channel).Distinct().ToList();
            lock (_deliveryProblems)
            {
                // Only the delivery message is replaced each time, so a later delivery with no
                // failures clears it, while a delivery that was skipped or threw leaves the
                // previous message standing.
                _deliveryProblems.RemoveWhere(p => p.StartsWith("Alerts could not be delivered", StringComparison.Ordinal));
                if (failed.Count > 0)
                {
                    _deliveryProblems.Add("Alerts could not be delivered to " + string.Join(", ", failed) + ". Check the alert settings and use Send test alert.");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Alerts.Delivery");
            // A delivery that threw counts as a failed attempt for each of its alerts, so later
            // cycles send them again instead of losing them.
            foreach (var a in deliver)
            {
                CountFailedAttempt(a, now);
            }
        }
    }

    private void CountFailedAttempt(Alert a, DateTime now)
    {
        // Attempts count up from the stored entry; after five failures the entry stays
        // but is never sent again. Example: failures at 10:00 and 10:01 give Attempts
        // 2 and Next 10:02.
        var attempts = (_retry.TryGetValue(a.Key, out var p) ? p.Attempts : 0) + 1;
        _retry[a.Key] = (a, attempts, now + RetryEvery);
    }

    private async Task CallHeartbeatAsync(DateTime now, CancellationToken ct)
    {
        // The heartbeat is called at most once every 30 seconds, however short the tick is.
        if (_env.Ping == null || (now - _lastHeartbeatCall) < TimeSpan.FromSeconds(30))
        {
            return;
        }
        var url = _env.Secret(AlertSettings.HeartbeatKey);
        if (!AlertDispatcher.IsAcceptableWebhookUrl(url))
        {
            return;
        }
        // The time is recorded before the call, so a failed call waits the same 30 seconds as a
        // successful one. An address that is not acceptable is not recorded and is looked up again
        // next cycle.
        _lastHeartbeatCall = now;
        try
        {
            if (!await _env.Ping(url!.Trim(), ct).ConfigureAwait(false))
            {
                Log.Warning("The heartbeat address did not answer with success");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning("The heartbeat address could not be reached ({Type})", ex.GetType().Name);
        }
    }

    /// <summary>Restores saved states, then runs a cycle every tick until stopped.</summary>
    public async Task RunLoopAsync(TimeSpan tick, CancellationToken ct)
    {
        _tickSeconds = tick.TotalSeconds;
        Restore();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunCycleAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Monitor.Cycle");
            }
            try
            {
                await Task.Delay(tick, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Every field must be listed here; a field added to CheckState but not here would be missing
    /// from the saved status and from alerts.
    /// </summary>
    private static CheckState Clone(CheckState s) => new()
    {
        DeviceId = s.DeviceId,
        CheckId = s.CheckId,
        DeviceName = s.DeviceName,
        CheckName = s.CheckName,
        Kind = s.Kind,
        Status = s.Status,
        SinceUtc = s.SinceUtc,
        LastCheckUtc = s.LastCheckUtc,
        ConsecutiveProblems = s.ConsecutiveProblems,
        Message = s.Message,
        Value = s.Value,
        LastMs = s.LastMs,
        LastAlertUtc = s.LastAlertUtc,
        Severity = s.Severity,
        ProblemAlerted = s.ProblemAlerted
    };
}
