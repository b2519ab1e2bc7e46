namespace UptimePier.Core.Cloud;

/// <summary>The two message types the Cloud beat sends - a health snapshot
/// and a service-liveness beat (no snapshot)</summary>
public static class CloudMessageTypes
{
    /// <summary>A health snapshot.</summary>
    public const string Snapshot = "UptimePier.Cloud.Snapshot";

    /// <summary>The "this service is alive" beat - liveness only, no snapshot</summary>
    public const string Heartbeat = "UptimePier.Cloud.Heartbeat";
}

/// <summary>Where the Cloud beat's message is handed to for one-way delivery.</summary>
public interface ICloudSink
{
    /// <summary>
    /// Returns false when the message was not queued; the caller sees this as the only signal.
    /// </summary>
    bool TryEnqueue(string type, byte[] body, Guid? messageId = null);
}
