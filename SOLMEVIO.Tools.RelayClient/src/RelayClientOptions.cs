using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>
/// Tuning and environment hooks for <see cref="RelayClient"/>. Only <see cref="OutboxPath"/> and
/// <see cref="TokenProvider"/> must be supplied; every other value arrives with
/// a default. Copied and validated by <see cref="RelayClient.Create"/>.
/// </summary>
public sealed class RelayClientOptions
{
    /// <summary>The default ingest address.</summary>
    public const string DefaultBaseUrl = "https://relay.example/relay/";

    /// <summary>Where the relay is, https unless loopback. Default <see cref="DefaultBaseUrl"/>.</summary>
    public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// Other relay instances to try. Same rule as the main address: https unless loopback.
    /// </summary>
    public List<string> FallbackBaseUrls { get; set; } = new();

    /// <summary>
    /// Supplies the bearer licence token. Required.
    /// </summary>
    public Func<CancellationToken, Task<string>>? TokenProvider { get; set; }

    /// <summary>
    /// Path of the SQLite outbox file. Required.
    /// </summary>
    public string OutboxPath { get; set; } = "";

    /// <summary>Hard cap on bytes the outbox may occupy; new items past this are handled according to <see cref="FullPolicy"/>. Default 256 MB.</summary>
    public long MaxOutboxBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>
    /// Never enqueue when the drive holding the outbox would drop below this much free
    /// space, independent of <see cref="MaxOutboxBytes"/>. 0 switches it off. Default 1 GB.
    /// </summary>
    public long MinFreeDiskBytes { get; set; } = 1024L * 1024 * 1024;

    /// <summary>Optional source of the free disk space figure, null when it is unknown.</summary>
    public Func<long?>? FreeDiskBytesProvider { get; set; }

    /// <summary>Cap on the file's actual size. Default 0 = automatic (<see cref="MaxOutboxBytes"/> + 64 MB); otherwise at least 1 MB.</summary>
    public long MaxFileBytes { get; set; }

    /// <summary>
    /// Drop items older than this. Default 14 days.
    /// </summary>
    public TimeSpan MaxOutboxAge { get; set; } = TimeSpan.FromDays(14);

    /// <summary>What a full outbox does to a new item. Default <see cref="OutboxFullPolicy.DropOldest"/>.</summary>
    public OutboxFullPolicy FullPolicy { get; set; } = OutboxFullPolicy.DropOldest;

    /// <summary>Most items in one upload, at most 1000. Default 100.</summary>
    public int MaxBatchItems { get; set; } = 100;

    /// <summary>Most raw bytes in one upload before compression. Default 4 MB.</summary>
    public long MaxBatchBytes { get; set; } = 4L * 1024 * 1024;

    /// <summary>Longest the first queued item may wait for company. Default 5 seconds.</summary>
    public TimeSpan MaxBatchAge { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Largest single item accepted. Default 8 MB.</summary>
    public int MaxItemBytes { get; set; } = 8 * 1024 * 1024;

    /// <summary>Optional rule that ranks a message type. Default null.</summary>
    public Func<string, int>? TypePriority { get; set; }

    /// <summary>
    /// At or above this size an item travels alone rather than in a batch. Default 1 MB.
    /// </summary>
    public long SoloItemBytes { get; set; } = 1024 * 1024;

    /// <summary>Gzip bodies before upload. Default true.</summary>
    public bool UseGzip { get; set; } = true;

    /// <summary>Bodies smaller than this are sent uncompressed. Default 1024.</summary>
    public int GzipMinBytes { get; set; } = 1024;

    /// <summary>One upload's timeout. Default 30 seconds.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>First retry delay for a retryable outcome. Default 2 seconds.</summary>
    public TimeSpan MinBackoff { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Ceiling the doubling reaches. Default 5 minutes.</summary>
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>How long after an authorisation refusal to try the licence again. Default 10 minutes.</summary>
    public TimeSpan LicenceRetryInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How long after the provider reports no usable token to ask again. Default 1 minute.</summary>
    public TimeSpan NoLicenceRetryInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Most dead-letter rows kept. Default 10 000.</summary>
    public int DeadLetterMaxRows { get; set; } = 10000;

    /// <summary>Dead-letter rows older than this are removed. Default 7 days.</summary>
    public TimeSpan DeadLetterMaxAge { get; set; } = TimeSpan.FromDays(7);

    /// <summary>How long disposal gives a live pipeline to drain. Default 5 seconds.</summary>
    public TimeSpan ShutdownFlushTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Messages per pull, at most 100. Default 10.</summary>
    public int InboxMaxMessages { get; set; } = 10;

    /// <summary>Server-side wait for a pull, at most 25 seconds. Default 25.</summary>
    public int InboxWaitSeconds { get; set; } = 25;

    /// <summary>
    /// Greater than <see cref="InboxWaitSeconds"/>, which leaves room for the server holding
    /// the request. Default 40 seconds.
    /// </summary>
    public TimeSpan PullTimeout { get; set; } = TimeSpan.FromSeconds(40);

    /// <summary>How long a pull loop waits after a failed pull. Default 1 second.</summary>
    public TimeSpan PullIdleDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Finalised acknowledgement rows kept for duplicate handling. Default 10 000.</summary>
    public int HandledMaxRows { get; set; } = 10000;

    /// <summary>Finalised acknowledgement rows older than this are removed. Default 30 days.</summary>
    public TimeSpan HandledMaxAge { get; set; } = TimeSpan.FromDays(30);

    /// <summary>
    /// For an instance that only enqueues. Default off.
    /// </summary>
    public bool EnqueueOnly { get; set; }

    /// <summary>
    /// Commit each write durably, at the cost of slower writes. Default off.
    /// </summary>
    public bool DurableCommits { get; set; }

    /// <summary>Turns an object publish into bytes. Null uses the client's default.</summary>
    public Func<object, byte[]>? Serializer { get; set; }

    /// <summary>Supplies <see cref="IRelayPublisher.TryEnqueue(object,Guid?)"/>'s type name. When hosted and left unset, the host's registered <see cref="IRelayTypeNamer"/> is used.</summary>
    public IRelayTypeNamer? TypeNamer { get; set; }

    /// <summary>
    /// Clock the client uses. When hosted and left unset, the host's registered
    /// <see cref="System.TimeProvider"/> is used.
    /// </summary>
    public TimeProvider? TimeProvider { get; set; }

    /// <summary>
    /// Creates the HTTP handler for outbound calls.
    /// </summary>
    public Func<HttpMessageHandler>? HttpHandlerFactory { get; set; }

    /// <summary>Source of random jitter for retry delays.</summary>
    public Func<double>? JitterSource { get; set; }

    /// <summary>
    /// A shallow copy, so the caller can keep changing its own options object after Create without
    /// affecting the client.
    /// </summary>
    internal RelayClientOptions Clone()
    {
        var copy = (RelayClientOptions)MemberwiseClone();
        // The list is the only mutable reference member that gets its own copy; delegates, the
        // namer and the clock stay shared with the caller's instance.
        copy.FallbackBaseUrls = FallbackBaseUrls.ToList();
        return copy;
    }

    /// <summary>
    /// With the default 256 MB outbox cap, the automatic file cap is 256 + 64 = 320 MB, which
    /// leaves headroom for the file growing past the payload total.
    /// </summary>
    internal long EffectiveMaxFileBytes => MaxFileBytes <= 0
        ? MaxOutboxBytes + 64L * 1024 * 1024
        : MaxFileBytes;

    /// <summary>
    /// Only ranges that would leave the client unusable are rejected here. Timeouts, ages, row
    /// limits, gzip and jitter settings are not checked.
    /// </summary>
    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(OutboxPath))
        {
            throw new ArgumentException("OutboxPath is required.", nameof(OutboxPath));
        }
        if (TokenProvider is null)
        {
            throw new ArgumentException("TokenProvider is required.", nameof(TokenProvider));
        }
        // The same acceptance rule applies to the main address and to every fallback, so any
        // address the client may switch to meets it.
        if (!RelayAddress.IsAcceptable(BaseUrl))
        {
            throw new ArgumentException("BaseUrl must be an https address (http only for loopback).", nameof(BaseUrl));
        }
        foreach (var fallback in FallbackBaseUrls)
        {
            if (!RelayAddress.IsAcceptable(fallback))
            {
                throw new ArgumentException("Every fallback address must be an https address (http only for loopback).", nameof(FallbackBaseUrls));
            }
        }
        // 1048576 is 1 MB, the same floor MaxFileBytes uses when it is set explicitly.
        if (MaxOutboxBytes < 1048576L)
        {
            throw new ArgumentException("MaxOutboxBytes must be at least 1 MB.", nameof(MaxOutboxBytes));
        }
        // 0 means automatic, any negative value is an error, and 1 to 1048575 is rejected as
        // smaller than 1 MB.
        if (MaxFileBytes < 0 || (MaxFileBytes > 0 && MaxFileBytes < 1048576L))
        {
            throw new ArgumentException("MaxFileBytes must be 0 (automatic) or at least 1 MB.", nameof(MaxFileBytes));
        }
        if (MinFreeDiskBytes < 0)
        {
            throw new ArgumentException("MinFreeDiskBytes must not be negative (0 = off).", nameof(MinFreeDiskBytes));
        }
        if (MaxItemBytes < 1)
        {
            throw new ArgumentException("MaxItemBytes must be positive.", nameof(MaxItemBytes));
        }
        // 1000 is the same limit the MaxBatchItems description gives; anything outside 1 to 1000
        // fails here instead of at upload time.
        if (MaxBatchItems is < 1 or > 1000)
        {
            throw new ArgumentException("MaxBatchItems must be 1 to 1000.", nameof(MaxBatchItems));
        }
        if (MaxBatchBytes < 1024)
        {
            throw new ArgumentException("MaxBatchBytes must be at least 1 KB.", nameof(MaxBatchBytes));
        }
        // MinBackoff must be above zero; MaxBackoff equal to MinBackoff is allowed and gives a
        // constant delay.
        if (MinBackoff <= TimeSpan.Zero || MaxBackoff < MinBackoff)
        {
            throw new ArgumentException("Backoff must be positive and MaxBackoff at least MinBackoff.", nameof(MaxBackoff));
        }
        if (InboxMaxMessages is < 1 or > 100)
        {
            throw new ArgumentException("InboxMaxMessages must be 1 to 100.", nameof(InboxMaxMessages));
        }
        // 0 is allowed for InboxWaitSeconds, meaning the server does not hold the request.
        if (InboxWaitSeconds is < 0 or > 25)
        {
            throw new ArgumentException("InboxWaitSeconds must be 0 to 25.", nameof(InboxWaitSeconds));
        }
    }
}

internal static class RelayAddress
{
    /// <summary>
    /// Returns false for null, blank or relative input, and for any address carrying user info, so
    /// credentials can never be embedded in the URL.
    /// </summary>
    public static bool IsAcceptable(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        // Plain http passes only when the host is loopback; every other scheme is refused.
        return uri.Scheme == Uri.UriSchemeHttps ||
               (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    public static string Normalize(string url) => url.Trim().TrimEnd('/') + "/";
}
