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

/// <summary>Implemented by the product to handle inbox messages.</summary>
public interface IRelayInboxHandler
{
    /// <summary>Return <see cref="RelayHandleResult.Handled"/> once the handler has finished with this message, <see cref="RelayHandleResult.Defer"/> to leave it for a later delivery.</summary>
    Task<RelayHandleResult> HandleAsync(RelayInboxMessage message, CancellationToken ct);
}

/// <summary>Queues messages for upload to the relay.</summary>
public interface IRelayPublisher
{
    /// <summary>Queues a body already serialised, under the given type name.</summary>
    bool TryEnqueue(string type, ReadOnlyMemory<byte> body, Guid? messageId = null);

    /// <summary>Queues an object, serialised and named by the client.</summary>
    bool TryEnqueue(object message, Guid? messageId = null);
}

/// <summary>Reports the client's current state.</summary>
public interface IRelayStatusSource
{
    RelayStatus GetStatus();
}

/// <summary>Whether a handler has finished with an inbox message.</summary>
public enum RelayHandleResult
{
    /// <summary>The handler is done with this message, acknowledge it.</summary>
    Handled,

    /// <summary>Leave it to be delivered again later.</summary>
    Defer,
}

/// <summary>Maps a message's CLR type to its wire type name; null when it has none.</summary>
public interface IRelayTypeNamer
{
    string? GetTypeName(Type messageType);
}

/// <summary>What happens to a new item when the outbox is at <see cref="RelayClientOptions.MaxOutboxBytes"/> or the drive under <see cref="RelayClientOptions.MinFreeDiskBytes"/> free.</summary>
public enum OutboxFullPolicy
{
    /// <summary>Drop the oldest queued items to make room.</summary>
    DropOldest,

    /// <summary>Refuse the new item, existing queue untouched.</summary>
    RejectNew,
}

/// <summary>Every machine-readable condition a caller or operator needs to tell apart without parsing prose.</summary>
public enum RelayErrorKind
{
    /// <summary>No error has occurred since the client was created.</summary>
    None,

    /// <summary>The licence provider reported no usable token.</summary>
    NoLicence,

    /// <summary>The relay refused this client's licence.</summary>
    LicenceRefused,

    /// <summary>The relay applied rate or size controls.</summary>
    RateLimited,

    /// <summary>The relay reported a retryable server fault.</summary>
    ServerUnavailable,

    /// <summary>The outbound call could not reach the relay.</summary>
    Network,

    /// <summary>A rejected or unexpected response not covered by the other symptoms.</summary>
    ClientError,

    /// <summary>The outbox file could not be used.</summary>
    OutboxUnavailable,

    /// <summary>An inbox handler failed.</summary>
    HandlerFailed,

    /// <summary>Another instance is already handling the relay outbox for this product.</summary>
    OtherInstanceOwnsOutbox,
}
