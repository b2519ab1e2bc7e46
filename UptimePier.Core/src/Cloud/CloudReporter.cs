/*
 * Sends a site's roll-up through the sink. Report first checks the policy gate and a nonempty site
 * id, then sends a heartbeat once 60 seconds have passed since the last one. It sends a snapshot
 * when the state hash changed on a heartbeat tick, or when the full-snapshot interval has run out.
 * The last hash and the two timestamps carry over between calls.
 */
using UptimePier.Core.Model;

namespace UptimePier.Core.Cloud;

/// <summary>
/// The site roll-up sender: steady heartbeats, snapshots when the state changed, and a
/// periodic full snapshot regardless, so a stale site is detectable. Everything goes
/// through an ICloudSink.
/// </summary>
public sealed class CloudReporter
{
    public const int HeartbeatSeconds = 60;

    public long Sent { get; private set; }
    public long Refused { get; private set; }

    private readonly ICloudSink _sink;
    private string _lastHash = "";
    /// <summary>
    /// MinValue makes the first Report send both messages: the gap is huge and any hash differs
    /// from "".
    /// </summary>
    private DateTime _lastSnapshotUtc = DateTime.MinValue;
    private DateTime _lastHeartbeatUtc = DateTime.MinValue;

    public CloudReporter(ICloudSink sink) => _sink = sink;

    public void Report(CloudSettings c, bool allowed, MonitorStatus s, DateTime nowUtc, int intervalSeconds, IReadOnlyList<Device>? devices = null)
    {
        if (CloudPolicy.WhyNot(c, allowed) != null || c.SiteId.Length == 0) return;
        try
        {
            var beatDue = nowUtc - _lastHeartbeatUtc >= TimeSpan.FromSeconds(HeartbeatSeconds);
            if (beatDue)
            {
                Send(CloudMessageTypes.Heartbeat, CloudPayload.Heartbeat(c, s, nowUtc, HeartbeatSeconds), null);
                _lastHeartbeatUtc = nowUtc;
            }
            var hash = CloudPayload.StateHash(c, s);
            var changed = hash != _lastHash && beatDue; // a change goes out with the next heartbeat
            // The interval is clamped, so 0 acts as 1 minute and 90 acts as 60.
            if (changed || nowUtc - _lastSnapshotUtc >= TimeSpan.FromMinutes(Math.Clamp(c.FullSnapshotEveryMinutes, 1, 60)))
            {
                Send(CloudMessageTypes.Snapshot, CloudPayload.Snapshot(c, s, nowUtc, intervalSeconds, devices), null);
                _lastHash = hash;
                _lastSnapshotUtc = nowUtc;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A thrown error counts the same as a refused enqueue, and only the exception type is
            // logged.
            Refused++;
            Serilog.Log.Warning("Cloud reporting failed ({Type})", e.GetType().Name);
        }
    }

    private void Send(string type, byte[] body, Guid? id)
    {
        if (_sink.TryEnqueue(type, body, id)) Sent++;
        else Refused++;
    }
}
