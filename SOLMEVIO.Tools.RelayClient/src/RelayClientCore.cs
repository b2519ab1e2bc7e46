using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>
/// The relay client: a durable SQLite outbox uploaded in batches, and, with an inbox handler, the
/// inbox pulled and handed to it. Wire format: POST <c>v1/messages</c> with
/// <c>{"items":[{"id","type","createdAt","body"(base64)}]}</c> (gzip above GzipMinBytes), answered
/// <c>{"rejected":[{"id","reason"}]}</c>; GET <c>v1/inbox?max=&amp;wait=</c> answered
/// <c>{"messages":[{"id","type","body"(base64)}]}</c>; POST <c>v1/inbox/ack</c> with <c>{"ids":[...]}</c>.
/// Every call carries the licence token as a bearer token.
/// </summary>
public sealed class RelayClient : IRelayPublisher, IRelayStatusSource
{
    private readonly RelayClientOptions _options;
    private readonly IRelayInboxHandler? _handler;
    private readonly ILogger _log;
    private readonly TimeProvider _time;
    private readonly IRelayTypeNamer _namer;
    private readonly Func<object, byte[]> _serializer;
    private readonly HttpClient _http;
    private readonly List<string> _urls;
    private readonly Channel<bool> _enqueued = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly object _gate = new();
    private Outbox? _outbox;
    private OutboxStats _lastStats;
    private bool _stopped;
    private int _running;
    private Task? _runTask;
    private CancellationTokenSource? _stop;
    private int _urlIndex;
    private int _failures;
    private int _batchCap;
    private long _sent;
    private long _rejected;
    private long _handledCount;
    private bool _ignoredRegistration;
    private RelayErrorKind _lastError;
    private string? _lastErrorMessage;
    private DateTimeOffset? _lastErrorAt;
    private DateTimeOffset? _lastSuccessAt;

    private RelayClient(RelayClientOptions options, IRelayInboxHandler? handler, ILogger logger)
    {
        _options = options;
        _handler = handler;
        _log = logger;
        _time = options.TimeProvider ?? TimeProvider.System;
        _namer = options.TypeNamer ?? new MessageIdentityTypeNamer();
        _serializer = options.Serializer ?? (m => JsonSerializer.SerializeToUtf8Bytes(m, m.GetType()));
        _http = new HttpClient(options.HttpHandlerFactory?.Invoke() ?? new HttpClientHandler(), true) { Timeout = Timeout.InfiniteTimeSpan };
        _urls = new[] { options.BaseUrl }.Concat(options.FallbackBaseUrls).Select(RelayAddress.Normalize).ToList();
        _batchCap = options.MaxBatchItems;
    }

    /// <summary>
    /// Copies and validates the options and opens the outbox. An outbox that cannot be opened is
    /// reported as <see cref="RelayErrorKind.OutboxUnavailable"/> and tried again on the next use.
    /// </summary>
    public static RelayClient Create(RelayClientOptions options, IRelayInboxHandler? inboxHandler, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        var copy = options.Clone();
        copy.Validate();
        var client = new RelayClient(copy, inboxHandler, logger ?? NullLogger.Instance);
        client.OpenOutbox();
        return client;
    }

    /// <summary>Runs the pipeline in the background until <see cref="StopAsync"/>.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_runTask is not null || _stopped)
            {
                throw new InvalidOperationException("The client has already been started.");
            }
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _runTask = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>
    /// Uploads the outbox and pulls the inbox until <paramref name="ct"/> is cancelled, then gives
    /// the outbox up to <see cref="RelayClientOptions.ShutdownFlushTimeout"/> to drain. An
    /// enqueue-only client has nothing to run and returns at once. While another process runs this
    /// outbox, the client waits for it to let go and only enqueues meanwhile.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (_options.EnqueueOnly)
        {
            return;
        }
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            throw new InvalidOperationException("The client's pipeline is already running.");
        }
        try
        {
            using var ownership = await TakeOwnershipAsync(ct).ConfigureAwait(false);
            if (ownership is null)
            {
                return;
            }
            var inbox = _handler is null ? Task.CompletedTask : Task.Run(() => PullLoopAsync(ct));
            await UploadLoopAsync(ct).ConfigureAwait(false);
            await inbox.ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Stops the pipeline started by <see cref="Start"/>, lets it drain, and closes the outbox.</summary>
    public async Task StopAsync()
    {
        Task? run;
        lock (_gate)
        {
            run = _runTask;
            _stop?.Cancel();
        }
        if (run is not null)
        {
            await run.ConfigureAwait(false);
        }
        GetStatus();
        lock (_gate)
        {
            _stopped = true;
            _outbox?.Dispose();
            _outbox = null;
        }
        _http.Dispose();
    }

    public bool TryEnqueue(string type, ReadOnlyMemory<byte> body, Guid? messageId = null)
    {
        if (string.IsNullOrEmpty(type) || OpenOutbox() is not { } outbox)
        {
            return false;
        }
        var id = (messageId ?? Guid.NewGuid()).ToString("D");
        var result = outbox.TryAdd(id, type, body, _options.TypePriority?.Invoke(type) ?? 0);
        switch (result)
        {
            case AddResult.Stored:
                _enqueued.Writer.TryWrite(true);
                return true;
            case AddResult.Duplicate:
                _log.LogDebug("Message {Id} is already queued", id);
                return false;
            case AddResult.Failed when body.Length <= _options.MaxItemBytes:
                Fail(RelayErrorKind.OutboxUnavailable, "The outbox could not store an item.");
                break;
            default:
                _log.LogDebug("Message {Id} ({Type}, {Bytes} bytes) was not queued: {Result}", id, type, body.Length, result);
                break;
        }
        Interlocked.Increment(ref _rejected);
        return false;
    }

    public bool TryEnqueue(object message, Guid? messageId = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        var type = _namer.GetTypeName(message.GetType());
        if (string.IsNullOrEmpty(type))
        {
            _log.LogWarning("{Type} has no relay type name and was not queued", message.GetType().FullName);
            return false;
        }
        byte[] body;
        try
        {
            body = _serializer(message);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.LogWarning(e, "A {Type} message could not be serialised", type);
            return false;
        }
        return TryEnqueue(type!, body, messageId);
    }

    public RelayStatus GetStatus()
    {
        OutboxStats? fresh = null;
        try
        {
            fresh = OpenOutbox()?.Stats();
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or ObjectDisposedException or InvalidOperationException)
        {
            // The last figures stay; the error kind already says what is wrong with the outbox.
        }
        lock (_gate)
        {
            // A stopped client's outbox is closed: its figures are the last ones read.
            var stats = _lastStats = fresh ?? _lastStats;
            return new RelayStatus(Volatile.Read(ref _running) == 1, stats.Count, stats.Bytes, stats.DeadLetters,
                Interlocked.Read(ref _sent), stats.Dropped + Interlocked.Read(ref _rejected), Interlocked.Read(ref _handledCount),
                _lastError, _lastErrorMessage, _lastErrorAt, _lastSuccessAt, _urls[Volatile.Read(ref _urlIndex)], _ignoredRegistration);
        }
    }

    /// <summary>Called by the DI registration when a second AddRelayClient call was ignored.</summary>
    public void NoteIgnoredRegistration()
    {
        lock (_gate)
        {
            _ignoredRegistration = true;
        }
        _log.LogWarning("AddRelayClient was called more than once; only the first registration is used");
    }

    private Outbox? OpenOutbox()
    {
        lock (_gate)
        {
            if (_outbox is not null || _stopped)
            {
                return _outbox;
            }
            try
            {
                return _outbox = new Outbox(_options, _time);
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
            {
                FailLocked(RelayErrorKind.OutboxUnavailable, $"The outbox could not be opened: {e.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// One process at a time runs an outbox: an exclusive, locked file beside it. Other processes
    /// (or clients) keep enqueueing into the same file while they wait.
    /// </summary>
    private async Task<IDisposable?> TakeOwnershipAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            FileStream? file = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_options.OutboxPath))!);
                file = new FileStream(_options.OutboxPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // FileShare only holds within this process under Mono; the record lock holds across processes.
                file.Lock(0, 1);
                return file;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                file?.Dispose();
                Fail(e is IOException ? RelayErrorKind.OtherInstanceOwnsOutbox : RelayErrorKind.OutboxUnavailable,
                    $"The outbox's lock file could not be taken: {e.Message}");
            }
            try
            {
                await PauseAsync(_options.MaxBackoff, false, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        return null;
    }

    private async Task UploadLoopAsync(CancellationToken ct)
    {
        // Stopping gives the upload in flight and then the rest of the queue, regardless of batch
        // age, ShutdownFlushTimeout before the calls are cut off.
        using var drain = new CancellationTokenSource();
        using var onStop = ct.Register(() => drain.CancelAfter(_options.ShutdownFlushTimeout));
        try
        {
            while (true)
            {
                var stopping = ct.IsCancellationRequested;
                var (delay, wake) = await UploadOnceAsync(stopping, drain.Token).ConfigureAwait(false);
                if (stopping && delay != TimeSpan.Zero)
                {
                    // Drained, or an upload failed: nothing more to do in the time left.
                    return;
                }
                try
                {
                    await PauseAsync(stopping ? TimeSpan.Zero : delay, wake, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
            }
        }
        catch (OperationCanceledException) when (drain.IsCancellationRequested)
        {
            _log.LogInformation("The outbox was not drained within the shutdown flush time");
        }
    }

    /// <summary>One step of the upload loop; answers how long to wait before the next, and whether a new item ends the wait.</summary>
    private async Task<(TimeSpan Delay, bool WakeOnEnqueue)> UploadOnceAsync(bool flush, CancellationToken ct)
    {
        _enqueued.Reader.TryRead(out _);
        if (OpenOutbox() is not { } outbox)
        {
            return (Backoff(), false);
        }
        List<OutboxItem> batch;
        try
        {
            outbox.Prune();
            var stats = outbox.Stats();
            var now = _time.GetUtcNow();
            if (stats.Oldest is not { } oldest)
            {
                // Another process may enqueue into the same file, so an empty outbox is looked at again.
                return (IdlePoll, true);
            }
            var ready = flush || stats.Count >= _options.MaxBatchItems || stats.Bytes >= _options.MaxBatchBytes ||
                        stats.LargestItem >= _options.SoloItemBytes || now - oldest >= _options.MaxBatchAge;
            if (!ready)
            {
                return (oldest + _options.MaxBatchAge - now, true);
            }
            if (await GetTokenAsync(ct).ConfigureAwait(false) is not { } token)
            {
                return (_options.NoLicenceRetryInterval, false);
            }
            batch = outbox.TakeBatch(Math.Min(_batchCap, _options.MaxBatchItems), _options.MaxBatchBytes, _options.SoloItemBytes);
            if (batch.Count == 0)
            {
                return (IdlePoll, true);
            }
            return await SendAsync(outbox, batch, token, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or ObjectDisposedException)
        {
            Fail(RelayErrorKind.OutboxUnavailable, $"The outbox could not be read: {e.Message}");
            return (Backoff(), false);
        }
    }

    private TimeSpan IdlePoll => _options.MaxBatchAge > TimeSpan.Zero ? _options.MaxBatchAge : _options.MinBackoff;

    private async Task<(TimeSpan, bool)> SendAsync(Outbox outbox, List<OutboxItem> batch, string token, CancellationToken ct)
    {
        var body = WriteJson(w =>
        {
            w.WriteStartArray("items");
            foreach (var item in batch)
            {
                w.WriteStartObject();
                w.WriteString("id", item.Id);
                w.WriteString("type", item.Type);
                w.WriteString("createdAt", item.Created);
                w.WriteBase64String("body", item.Body);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
        var gzip = _options.UseGzip && body.Length >= _options.GzipMinBytes;
        if (gzip)
        {
            var packed = new MemoryStream();
            using (var zip = new GZipStream(packed, CompressionLevel.Fastest))
            {
                zip.Write(body, 0, body.Length);
            }
            body = packed.ToArray();
        }
        var request = Request(HttpMethod.Post, "v1/messages", token, body);
        if (gzip)
        {
            request.Content!.Headers.ContentEncoding.Add("gzip");
        }
        var (response, answer) = await CallAsync(request, _options.RequestTimeout, ct).ConfigureAwait(false);
        if (response is null)
        {
            return (Backoff(), false);
        }
        var status = (int)response.StatusCode;
        if (response.IsSuccessStatusCode)
        {
            var rejected = new Dictionary<string, string>();
            if (Array(answer, "rejected") is { } list)
            {
                foreach (var r in list.EnumerateArray())
                {
                    if (Text(r, "id") is { } key)
                    {
                        rejected[key] = Text(r, "reason") ?? "rejected";
                    }
                }
            }
            var delivered = batch.Where(i => !rejected.ContainsKey(i.Id)).ToList();
            outbox.Remove(delivered);
            foreach (var item in batch.Where(i => rejected.ContainsKey(i.Id)))
            {
                outbox.Remove([item], rejected[item.Id]);
            }
            Interlocked.Add(ref _sent, delivered.Count);
            Succeeded();
            _batchCap = Math.Min(_options.MaxBatchItems, _batchCap * 2);
            return (TimeSpan.Zero, false);
        }
        var kind = Classify(response.StatusCode);
        Fail(kind, $"The relay answered {status} to an upload of {batch.Count} item(s).");
        switch (kind)
        {
            case RelayErrorKind.LicenceRefused:
                return (_options.LicenceRetryInterval, false);
            case RelayErrorKind.RateLimited when status == 413:
                // Too large: a lone item can never go; a batch is split for the next attempt.
                if (batch.Count == 1)
                {
                    outbox.Remove(batch, "413 too large for the relay");
                }
                _batchCap = Math.Max(1, batch.Count / 2);
                return (TimeSpan.Zero, false);
            case RelayErrorKind.RateLimited:
                return (response.Headers.RetryAfter?.Delta is { } after ? Clamp(after) : Backoff(), false);
            case RelayErrorKind.ServerUnavailable:
                NextUrl();
                return (Backoff(), false);
            default:
                // The relay will never take this batch as it is: keep it as dead letters.
                outbox.Remove(batch, $"HTTP {status}");
                return (TimeSpan.Zero, false);
        }
    }

    private async Task PullLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PauseAsync(await PullOnceAsync(ct).ConfigureAwait(false), false, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or ObjectDisposedException)
            {
                Fail(RelayErrorKind.OutboxUnavailable, $"The handled inbox ids could not be read or written: {e.Message}");
                await PauseAsync(_options.PullIdleDelay, false, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// One pull: each new message goes to the handler; a Handled one is recorded and acknowledged,
    /// a Deferred one is left for the relay to deliver again. An id already recorded is only
    /// acknowledged again. Answers how long to wait before the next pull.
    /// </summary>
    private async Task<TimeSpan> PullOnceAsync(CancellationToken ct)
    {
        if (OpenOutbox() is not { } outbox)
        {
            return _options.PullIdleDelay;
        }
        if (await GetTokenAsync(ct).ConfigureAwait(false) is not { } token)
        {
            return _options.NoLicenceRetryInterval;
        }
        var path = $"v1/inbox?max={_options.InboxMaxMessages}&wait={_options.InboxWaitSeconds}";
        var (response, answer) = await CallAsync(Request(HttpMethod.Get, path, token, null), _options.PullTimeout, ct).ConfigureAwait(false);
        if (response is null || !response.IsSuccessStatusCode)
        {
            if (response is not null)
            {
                Fail(Classify(response.StatusCode), $"The relay answered {(int)response.StatusCode} to an inbox pull.");
            }
            return response?.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? _options.LicenceRetryInterval : _options.PullIdleDelay;
        }
        var acks = new List<string>();
        var count = 0;
        if (Array(answer, "messages") is { } messages)
        {
            foreach (var m in messages.EnumerateArray())
            {
                count++;
                byte[]? bytes = null;
                if (Text(m, "id") is not { } id || Text(m, "body") is null || !m.GetProperty("body").TryGetBytesFromBase64(out bytes))
                {
                    Fail(RelayErrorKind.ClientError, "The relay sent an inbox message without an id or a base64 body.");
                    continue;
                }
                if (outbox.IsHandled(id))
                {
                    acks.Add(id);
                    continue;
                }
                var message = new RelayInboxMessage(id, Text(m, "type") ?? "", bytes);
                try
                {
                    if (await _handler!.HandleAsync(message, ct).ConfigureAwait(false) == RelayHandleResult.Handled)
                    {
                        outbox.MarkHandled(id);
                        Interlocked.Increment(ref _handledCount);
                        acks.Add(id);
                    }
                }
                catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
                {
                    _log.LogWarning(e, "The inbox handler failed on message {Id}", id);
                    Fail(RelayErrorKind.HandlerFailed, $"The inbox handler failed on message {id}: {e.Message}");
                }
            }
        }
        if (acks.Count > 0)
        {
            var body = WriteJson(w =>
            {
                w.WriteStartArray("ids");
                acks.ForEach(w.WriteStringValue);
                w.WriteEndArray();
            });
            // A failed acknowledgement waits like any failed call: the handled ids are kept, so a redelivery is only acknowledged.
            var (ack, _) = await CallAsync(Request(HttpMethod.Post, "v1/inbox/ack", token, body), _options.RequestTimeout, ct).ConfigureAwait(false);
            if (ack is not { IsSuccessStatusCode: true })
            {
                if (ack is not null)
                {
                    Fail(Classify(ack.StatusCode), $"The relay answered {(int)ack.StatusCode} to an acknowledgement.");
                }
                return Backoff();
            }
        }
        Succeeded();
        // Nothing acknowledged (empty or all deferred) without a server-side wait would spin: pause.
        return acks.Count == 0 && (count > 0 || _options.InboxWaitSeconds == 0) ? _options.PullIdleDelay : TimeSpan.Zero;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string token, byte[]? body)
    {
        var request = new HttpRequestMessage(method, _urls[Volatile.Read(ref _urlIndex)] + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return request;
    }

    /// <summary>Sends one call under its own timeout. A network fault or timeout is recorded, moves to the next address and answers null.</summary>
    private async Task<(HttpResponseMessage?, JsonDocument?)> CallAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using (request)
            {
                var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try
                {
                    return (response, text.Length == 0 ? null : JsonDocument.Parse(text));
                }
                catch (JsonException)
                {
                    return (response, null);
                }
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or OperationCanceledException or IOException or WebException)
        {
            Fail(RelayErrorKind.Network, $"{request.RequestUri!.GetLeftPart(UriPartial.Authority)} could not be reached: {e.Message}");
            NextUrl();
            return (null, null);
        }
    }

    private async Task<string?> GetTokenAsync(CancellationToken ct)
    {
        string? token = null;
        try
        {
            token = await _options.TokenProvider!(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            _log.LogDebug(e, "The licence token provider failed");
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            Fail(RelayErrorKind.NoLicence, "The licence provider reported no usable token.");
            return null;
        }
        return token!.Trim();
    }

    private static JsonElement? Array(JsonDocument? doc, string name) =>
        doc?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v : null;

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static RelayErrorKind Classify(HttpStatusCode code) => (int)code switch
    {
        401 or 403 => RelayErrorKind.LicenceRefused,
        413 or 429 => RelayErrorKind.RateLimited,
        408 or >= 500 => RelayErrorKind.ServerUnavailable,
        _ => RelayErrorKind.ClientError,
    };

    /// <summary>Doubles from MinBackoff towards MaxBackoff with each failure in a row; the jitter takes it to between half and all of that, never below MinBackoff.</summary>
    private TimeSpan Backoff()
    {
        var failures = Math.Min(Interlocked.Increment(ref _failures), 30);
        var ceiling = Math.Min(_options.MaxBackoff.Ticks, _options.MinBackoff.Ticks * Math.Pow(2, failures - 1));
        var jitter = _options.JitterSource?.Invoke() ?? Random.Shared.NextDouble();
        return Clamp(TimeSpan.FromTicks((long)(ceiling * (0.5 + Math.Clamp(jitter, 0, 1) / 2))));
    }

    private TimeSpan Clamp(TimeSpan delay) => delay < _options.MinBackoff ? _options.MinBackoff : delay > _options.MaxBackoff ? _options.MaxBackoff : delay;

    private void NextUrl()
    {
        lock (_gate)
        {
            _urlIndex = (_urlIndex + 1) % _urls.Count;
        }
    }

    private void Succeeded()
    {
        Volatile.Write(ref _failures, 0);
        lock (_gate)
        {
            _lastSuccessAt = _time.GetUtcNow();
        }
    }

    private void Fail(RelayErrorKind kind, string message)
    {
        lock (_gate)
        {
            FailLocked(kind, message);
        }
    }

    private void FailLocked(RelayErrorKind kind, string message)
    {
        // A condition is logged when it starts; its repeats only at debug level.
        _log.Log(kind == _lastError ? LogLevel.Debug : LogLevel.Warning, "Relay: {Kind}: {Message}", kind, message);
        _lastError = kind;
        _lastErrorMessage = message;
        _lastErrorAt = _time.GetUtcNow();
    }

    private async Task PauseAsync(TimeSpan delay, bool wakeOnEnqueue, CancellationToken ct)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sleep = _time.Delay(delay, cts.Token);
        await (wakeOnEnqueue ? Task.WhenAny(sleep, _enqueued.Reader.WaitToReadAsync(cts.Token).AsTask()) : Task.WhenAny(sleep)).ConfigureAwait(false);
        cts.Cancel();
        ct.ThrowIfCancellationRequested();
    }

    private static byte[] WriteJson(Action<Utf8JsonWriter> write)
    {
        var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            write(w);
            w.WriteEndObject();
        }
        return buffer.ToArray();
    }
}

/// <summary>
/// A snapshot of the client. <see cref="DroppedItems"/> counts items dropped for age or by
/// DropOldest and items refused at enqueue. <see cref="LastError"/> is the latest condition met since
/// the client was created; compare <see cref="LastErrorAt"/> with <see cref="LastSuccessAt"/> to see
/// whether it still holds.
/// </summary>
public sealed record RelayStatus(
    bool Running,
    int QueuedItems,
    long QueuedBytes,
    int DeadLetters,
    long SentItems,
    long DroppedItems,
    long HandledInboxMessages,
    RelayErrorKind LastError,
    string? LastErrorMessage,
    DateTimeOffset? LastErrorAt,
    DateTimeOffset? LastSuccessAt,
    string BaseUrl,
    bool IgnoredRegistration);

/// <summary>One message from the relay inbox.</summary>
public sealed record RelayInboxMessage(string Id, string Type, ReadOnlyMemory<byte> Body);

/// <summary>Names a message type on the wire; read by <see cref="MessageIdentityTypeNamer"/>.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class MessageIdentityAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
