using Microsoft.Data.Sqlite;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>One queued item as read back for upload.</summary>
internal sealed record OutboxItem(long Seq, string Id, string Type, byte[] Body, DateTimeOffset Created);

/// <summary>What the outbox holds right now; <see cref="Oldest"/> is null when it is empty. <see cref="Dropped"/> counts items dropped by age or by <see cref="OutboxFullPolicy.DropOldest"/> since this outbox was opened.</summary>
internal readonly record struct OutboxStats(int Count, long Bytes, long LargestItem, DateTimeOffset? Oldest, int DeadLetters, long Dropped);

/// <summary>
/// The durable outbox: one SQLite file with the queued items, the dead letters and the ids of
/// handled inbox messages. Other processes may write the same file (an enqueue-only instance), so
/// nothing about the queue is cached in memory; every call reads the file under one connection lock.
/// </summary>
internal sealed class Outbox : IDisposable
{
    private const int SqliteFull = 13;

    private readonly SqliteConnection _db;
    private readonly RelayClientOptions _options;
    private readonly TimeProvider _time;
    private readonly DriveInfo? _drive;
    private SqliteTransaction? _tx;
    private long _dropped;

    public Outbox(RelayClientOptions options, TimeProvider time)
    {
        _options = options;
        _time = time;
        SQLitePCL.Batteries_V2.Init();
        var path = Path.GetFullPath(options.OutboxPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _drive = FindDrive(path);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        try
        {
            Exec("PRAGMA journal_mode=WAL");
            Exec(options.DurableCommits ? "PRAGMA synchronous=FULL" : "PRAGMA synchronous=NORMAL");
            // A pragma takes no parameters; the page count is computed here from the options, so
            // SQLite itself refuses to grow the file past MaxFileBytes.
            var pageSize = (long)Scalar("PRAGMA page_size")!;
            Exec($"PRAGMA max_page_count={Math.Max(16, options.EffectiveMaxFileBytes / pageSize)}");
            Exec("""
                CREATE TABLE IF NOT EXISTS outbox(seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, type TEXT NOT NULL,
                    body BLOB NOT NULL, size INTEGER NOT NULL, priority INTEGER NOT NULL, created INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS outbox_order ON outbox(priority DESC, seq);
                CREATE TABLE IF NOT EXISTS dead(id TEXT PRIMARY KEY, type TEXT NOT NULL, body BLOB NOT NULL, reason TEXT NOT NULL, at INTEGER NOT NULL);
                CREATE TABLE IF NOT EXISTS handled(id TEXT PRIMARY KEY, at INTEGER NOT NULL);
                """);
        }
        catch
        {
            _db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stores one item unless its id is already queued. A full outbox (bytes, disk or file cap)
    /// drops the oldest items or refuses the new one, as <see cref="RelayClientOptions.FullPolicy"/> says.
    /// </summary>
    public AddResult TryAdd(string id, string type, ReadOnlyMemory<byte> body, int priority)
    {
        if (body.Length > _options.MaxItemBytes)
        {
            return AddResult.Failed;
        }
        lock (_db)
        {
            try
            {
                // Expired items go first, so they make room before anything younger is dropped.
                DropExpired();
                if (Scalar("SELECT 1 FROM outbox WHERE id = $id", ("$id", id)) is not null)
                {
                    return AddResult.Duplicate;
                }
                var stats = Stats();
                long over = stats.Bytes + body.Length - _options.MaxOutboxBytes;
                if (_options.MinFreeDiskBytes > 0 && FreeDiskBytes() is long free)
                {
                    // Dropping rows frees pages inside the file for the new item, so at most the
                    // item's own size needs to be freed to keep the file from growing.
                    over = Math.Max(over, Math.Min(body.Length, _options.MinFreeDiskBytes - (free - body.Length)));
                }
                if (over > 0 && !MakeRoom(over))
                {
                    return AddResult.Full;
                }
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        var added = Exec(
                            "INSERT OR IGNORE INTO outbox(id, type, body, size, priority, created) VALUES ($id, $type, $body, $size, $priority, $created)",
                            ("$id", id), ("$type", type), ("$body", body.ToArray()), ("$size", body.Length), ("$priority", priority), ("$created", Now()));
                        return added == 0 ? AddResult.Duplicate : AddResult.Stored;
                    }
                    catch (SqliteException e) when (e.SqliteErrorCode == SqliteFull)
                    {
                        // The file is at MaxFileBytes.
                        if (attempt > 0 || !MakeRoom(body.Length))
                        {
                            return AddResult.Full;
                        }
                    }
                }
            }
            catch (Exception e) when (e is SqliteException or InvalidOperationException)
            {
                // InvalidOperationException: the connection was closed by a stop under way.
                return AddResult.Failed;
            }
        }
    }

    public OutboxStats Stats()
    {
        lock (_db)
        {
            using var cmd = Command("SELECT COUNT(*), COALESCE(SUM(size), 0), COALESCE(MAX(size), 0), MIN(created), (SELECT COUNT(*) FROM dead) FROM outbox");
            using var r = cmd.ExecuteReader();
            r.Read();
            return new OutboxStats(r.GetInt32(0), r.GetInt64(1), r.GetInt64(2),
                r.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(3)), r.GetInt32(4), Interlocked.Read(ref _dropped));
        }
    }

    /// <summary>
    /// The next upload: highest priority first, then oldest, up to the item and byte caps. An item
    /// at or above <paramref name="soloBytes"/> travels alone; so does a first item above the byte cap.
    /// </summary>
    public List<OutboxItem> TakeBatch(int maxItems, long maxBytes, long soloBytes)
    {
        lock (_db)
        {
            DropExpired();
            var items = new List<OutboxItem>();
            long bytes = 0;
            using var cmd = Command("SELECT seq, id, type, size, created, body FROM outbox ORDER BY priority DESC, seq LIMIT $max", ("$max", maxItems));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var size = r.GetInt64(3);
                var solo = size >= soloBytes;
                if (items.Count > 0 && (solo || bytes + size > maxBytes))
                {
                    break;
                }
                items.Add(new OutboxItem(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetFieldValue<byte[]>(5),
                    DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(4))));
                bytes += size;
                if (solo)
                {
                    break;
                }
            }
            return items;
        }
    }

    /// <summary>Removes delivered items; with a reason, keeps them as dead letters instead.</summary>
    public void Remove(IEnumerable<OutboxItem> items, string? deadLetterReason = null)
    {
        lock (_db)
        {
            using var tx = _tx = _db.BeginTransaction();
            try
            {
                foreach (var item in items)
                {
                    if (deadLetterReason is not null)
                    {
                        Exec("INSERT OR REPLACE INTO dead(id, type, body, reason, at) VALUES ($id, $type, $body, $reason, $at)",
                            ("$id", item.Id), ("$type", item.Type), ("$body", item.Body), ("$reason", deadLetterReason), ("$at", Now()));
                    }
                    Exec("DELETE FROM outbox WHERE seq = $seq", ("$seq", item.Seq));
                }
                tx.Commit();
            }
            finally
            {
                _tx = null;
            }
        }
    }

    public bool IsHandled(string id)
    {
        lock (_db)
        {
            return Scalar("SELECT 1 FROM handled WHERE id = $id", ("$id", id)) is not null;
        }
    }

    public void MarkHandled(string id)
    {
        lock (_db)
        {
            Exec("INSERT OR REPLACE INTO handled(id, at) VALUES ($id, $at)", ("$id", id), ("$at", Now()));
        }
    }

    /// <summary>Trims dead letters and handled ids to their row and age limits.</summary>
    public void Prune()
    {
        lock (_db)
        {
            var now = _time.GetUtcNow();
            Exec("DELETE FROM dead WHERE at < $cut", ("$cut", (now - _options.DeadLetterMaxAge).ToUnixTimeMilliseconds()));
            Exec("DELETE FROM dead WHERE id NOT IN (SELECT id FROM dead ORDER BY at DESC LIMIT $max)", ("$max", _options.DeadLetterMaxRows));
            Exec("DELETE FROM handled WHERE at < $cut", ("$cut", (now - _options.HandledMaxAge).ToUnixTimeMilliseconds()));
            Exec("DELETE FROM handled WHERE id NOT IN (SELECT id FROM handled ORDER BY at DESC LIMIT $max)", ("$max", _options.HandledMaxRows));
        }
    }

    public void Dispose()
    {
        lock (_db)
        {
            _db.Dispose();
        }
    }

    private void DropExpired()
    {
        var cut = (_time.GetUtcNow() - _options.MaxOutboxAge).ToUnixTimeMilliseconds();
        Interlocked.Add(ref _dropped, Exec("DELETE FROM outbox WHERE created < $cut", ("$cut", cut)));
    }

    /// <summary>Under DropOldest, drops the oldest items adding up to at least <paramref name="bytes"/>; false when that cannot be done.</summary>
    private bool MakeRoom(long bytes)
    {
        if (_options.FullPolicy != OutboxFullPolicy.DropOldest)
        {
            return false;
        }
        long freed = 0;
        long last = -1;
        using (var cmd = Command("SELECT seq, size FROM outbox ORDER BY seq"))
        using (var r = cmd.ExecuteReader())
        {
            while (freed < bytes && r.Read())
            {
                last = r.GetInt64(0);
                freed += r.GetInt64(1);
            }
        }
        // Emptying the whole queue would still not be enough: keep it and refuse the item.
        if (freed < bytes)
        {
            return false;
        }
        Interlocked.Add(ref _dropped, Exec("DELETE FROM outbox WHERE seq <= $last", ("$last", last)));
        return true;
    }

    private long? FreeDiskBytes()
    {
        try
        {
            return _options.FreeDiskBytesProvider is { } provider ? provider() : _drive?.AvailableFreeSpace;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>The mounted drive holding the file: the longest root that the path starts with.</summary>
    private static DriveInfo? FindDrive(string path)
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => path.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    private SqliteCommand Command(string sql, params (string Name, object Value)[] values)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        foreach (var (name, value) in values)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
        return cmd;
    }

    private int Exec(string sql, params (string Name, object Value)[] values)
    {
        using var cmd = Command(sql, values);
        return cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string Name, object Value)[] values)
    {
        using var cmd = Command(sql, values);
        return cmd.ExecuteScalar();
    }
}
