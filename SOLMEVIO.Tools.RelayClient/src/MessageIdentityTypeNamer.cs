using System.Collections.Concurrent;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Reads the name given by <see cref="MessageIdentityAttribute"/> once per type and caches the answer.</summary>
public sealed class MessageIdentityTypeNamer : IRelayTypeNamer
{
    /// <summary>When set, an undecorated type is named by its full type name; otherwise it gets null. Default off.</summary>
    public bool UseFullNameFallback { get; set; }

    public string? GetTypeName(Type messageType)
    {
        ArgumentNullException.ThrowIfNull(messageType);
        // Each type is read once. A null result is cached as well, so an undecorated type is not
        // scanned again.
        var name = _cache.GetOrAdd(messageType, Read);
        // The fallback is applied after the cache, so changing UseFullNameFallback later still
        // takes effect for types already seen.
        return name ?? (UseFullNameFallback ? messageType.FullName : null);
    }

    private readonly ConcurrentDictionary<Type, string?> _cache = new();

    private static string? Read(Type t)
    {
        foreach (var attribute in t.GetCustomAttributesData())
        {
            // Matched by simple name only, so any attribute class named MessageIdentityAttribute
            // counts, whatever its namespace.
            if (attribute.AttributeType.Name != nameof(MessageIdentityAttribute))
            {
                continue;
            }
            if (attribute.ConstructorArguments.Count == 0 || attribute.ConstructorArguments[0].Value is not string s)
            {
                continue;
            }
            // An empty first argument is skipped, letting another matching attribute on the type
            // supply the name.
            if (s.Length != 0)
            {
                return s;
            }
        }
        return null;
    }
}

/// <summary>A fixed, injectable type-name mapping, for a type the product cannot or does not want to decorate with <see cref="MessageIdentityAttribute"/> directly.</summary>
public sealed class DictionaryTypeNamer : IRelayTypeNamer
{
    private readonly Dictionary<Type, string> _names;

    /// <summary>
    /// The mapping is copied, so later changes to the source have no effect. A duplicate key throws
    /// here.
    /// </summary>
    public DictionaryTypeNamer(IEnumerable<KeyValuePair<Type, string>> names) => _names = names.ToDictionary(p => p.Key, p => p.Value);

    public string? GetTypeName(Type messageType) => _names.TryGetValue(messageType, out var name) ? name : null;
}

/// <summary>Delegation chain: first namer willing to answer wins. Put <see cref="MessageIdentityTypeNamer"/> before a <see cref="DictionaryTypeNamer"/>, not after, if the attribute is the stronger source of truth.</summary>
public sealed class CompositeTypeNamer : IRelayTypeNamer
{
    private readonly IRelayTypeNamer[] _namers;

    public CompositeTypeNamer(params IRelayTypeNamer[] namers) => _namers = namers;

    public string? GetTypeName(Type messageType)
    {
        foreach (var namer in _namers)
        {
            var name = namer.GetTypeName(messageType);
            // Null and empty answers both pass to the next namer; if every namer declines, the
            // result is null.
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }
        return null;
    }
}
