using System.Text.Json;
using SOLMEVIO.Tools.RelayClient;

namespace UptimePier.Core.Cloud;

/// <summary>
/// UptimePier's single handle on the relay: a bounded, durable outbox plus the
/// token the relay expects. <c>RelayClient</c> owns connection, hello, heartbeat
/// and reconnect-with-backoff; this class owns what is sent and how much of it
/// can pile up while the device is away from the internet.
///
/// The outbox is capped at 32 MiB (<see cref="MaxOutboxBytes"/>) with the
/// policy <see cref="OutboxFullPolicy.RejectNew"/>: once a device has been
/// unreachable long enough to reach the cap, the device keeps working locally
/// and simply stops queueing new cloud events until the connection comes back.
/// A large backlog must never fill a partner's disk.
/// </summary>
public sealed class RelayCloudSink : ICloudSink
{
    /// <summary>
    /// Maximum bytes the durable relay outbox may occupy. Once it is reached,
    /// RejectNew sheds new cloud events rather than filling the customer's disk.
    /// </summary>
    public const long MaxOutboxBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Cap on the outbox file's own size: the one relay.db file, above
    /// <see cref="MaxOutboxBytes"/> so the file has room past the queued total.
    /// </summary>
    private const long OutboxMaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Refuse to keep queueing when less than this is free on the partner's
    /// disk. Refusing in RelayClient is cheaper than corrupting the outbox
    /// store mid-write when the disk fills under it.
    /// </summary>
    private const long OutboxMinFreeDisk = 512L * 1024 * 1024;

    /// <summary>
    /// One outbox envelope's own cap.
    /// </summary>
    private const int OutboxMaxItemBytes = 1024 * 1024;

    private readonly RelayClient _client;

    public RelayCloudSink(string dataRoot, Func<string> token)
    {
        var options = new RelayClientOptions
        {
            // UPTIMEPIER_RELAY_URL points runs at the relay stand-in, like UPTIMEPIER_DATA moves the data.
            BaseUrl = Environment.GetEnvironmentVariable("UPTIMEPIER_RELAY_URL") is { Length: > 0 } relay ? relay : RelayClientOptions.DefaultBaseUrl,
            // One relay.db outbox per install.
            OutboxPath = Path.Combine(dataRoot, "Relay", "relay.db"),
            TokenProvider = _ => Task.FromResult(token()),
            MaxOutboxBytes = MaxOutboxBytes,
            MaxFileBytes = OutboxMaxFileBytes,
            MinFreeDiskBytes = OutboxMinFreeDisk,
            MaxItemBytes = OutboxMaxItemBytes,
            // Explicit, not just the library default, so a partner reading this
            // file sees the decision rather than having to go and look it up.
            FullPolicy = OutboxFullPolicy.RejectNew,
            MaxOutboxAge = TimeSpan.FromDays(2)
        };
        // No logger or extra dependency is passed; the client is started here, so the outbox is
        // opened and connecting begins at construction.
        _client = RelayClient.Create(options, null, null);
        _client.Start();
    }

    /// <summary>
    /// Queue one UpEvent document for delivery. Best-effort, like the rest of
    /// <see cref="ICloudSink"/>: a full or un-writeable outbox can only ever lose
    /// the event, never the probe cycle that produced it.
    /// </summary>
    public bool TryEnqueue(string type, byte[] body, Guid? messageId = null)
        => _client.TryEnqueue(type, body, messageId);

    public async ValueTask DisposeAsync()
    {
        // StopAsync is awaited so pending outbox writes are finished before the process lets go of
        // the file.
        try
        {
            await _client.StopAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Shutdown must not throw: a relay that is already gone is the
            // ordinary case on a device that has lost its connection.
        }
    }

    /// <summary>
    /// Reads the current license token from <c>license.json</c> at the moment a
    /// connection is made, so renewing the license takes effect on the next
    /// reconnect without restarting the device.
    /// </summary>
    public static string? ReadToken(string licenseFilePath)
    {
        try
        {
            // A missing license file means no token yet, not an error, so it maps to null like an
            // unreadable one.
            if (!File.Exists(licenseFilePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(licenseFilePath));
            // A "token" that is not a JSON string (number, null, object) counts as absent rather
            // than being converted.
            string? token = doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            // Whitespace-only tokens become null; surrounding spaces from hand-edited files are
            // trimmed, so " abc " yields "abc".
            return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
