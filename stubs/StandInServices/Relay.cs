// Stand-in for SOLMEVIO's relay service, the far end of the relay client library
// (SOLMEVIO.Tools.RelayClient, wire format in its RelayClientCore.cs). It listens on 127.0.0.1
// only and works from its data folder, which a person reads and edits:
//   tokens.txt   the licence tokens it accepts, one a line (read again on every request);
//   received/    every uploaded message, one <id>.json each;
//   inbox/       drop <id>.json holding {"type": "...", "body": <any JSON>} to send it to the client;
//                a message handed out is not handed out again for 30 seconds unless acknowledged,
//                and an acknowledged one moves to inbox/acked/.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

static class Relay
{
    private static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);
    private static readonly JsonWriterOptions Readable = new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly ConcurrentDictionary<string, DateTime> HandedOut = new();

    /// <summary>Starts answering on http://127.0.0.1:port/ and returns the listener (Stop ends it):
    /// POST /v1/messages takes uploads, GET /v1/inbox?max=&amp;wait= hands out inbox messages,
    /// POST /v1/inbox/ack acknowledges them. Every call needs a bearer token listed in tokens.txt.</summary>
    public static HttpListener Run(int port, string dataDir)
    {
        foreach (var dir in new[] { "received", "inbox", Path.Combine("inbox", "acked") }) Directory.CreateDirectory(Path.Combine(dataDir, dir));
        string tokens = Path.Combine(dataDir, "tokens.txt");
        if (!File.Exists(tokens)) File.WriteAllText(tokens, "# Licence tokens the relay stand-in accepts, one a line.\n");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Relay stand-in on http://127.0.0.1:{port}/, working from {Path.GetFullPath(dataDir)}");
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) when (!listener.IsListening) { return; }
                // A held inbox pull must not hold up uploads: each request gets its own worker.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(ctx, dataDir); }
                    catch (Exception ex)
                    {
                        // A client that gave up on a held pull has taken the connection with it.
                        Console.Error.WriteLine("Relay: " + ex.Message);
                        try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { }
                    }
                    finally { try { ctx.Response.Close(); } catch (Exception) { } }
                });
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Handle(HttpListenerContext ctx, string dataDir)
    {
        var request = ctx.Request;
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        string auth = request.Headers["Authorization"] ?? "";
        var accepted = File.ReadAllLines(Path.Combine(dataDir, "tokens.txt")).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
        if (!auth.StartsWith("Bearer ") || !accepted.Contains(auth.Substring(7).Trim()))
        {
            Console.WriteLine($"Relay: {request.HttpMethod} {path} refused, unknown token");
            ctx.Response.StatusCode = 401;
            return;
        }
        if (request.HttpMethod == "POST" && path.EndsWith("/v1/messages")) Receive(ctx, dataDir);
        else if (request.HttpMethod == "GET" && path.EndsWith("/v1/inbox")) HandOut(ctx, dataDir);
        else if (request.HttpMethod == "POST" && path.EndsWith("/v1/inbox/ack")) Acknowledge(ctx, dataDir);
        else ctx.Response.StatusCode = 404;
    }

    private static void Receive(HttpListenerContext ctx, string dataDir)
    {
        if (ReadJson(ctx) is not { } upload || !upload.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        var rejected = new List<object>();
        int kept = 0;
        foreach (var item in items.EnumerateArray())
        {
            string? id = Text(item, "id"), type = Text(item, "type");
            byte[]? body = null;
            if (id is null || type is null || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Text(item, "body") is null || !item.GetProperty("body").TryGetBytesFromBase64(out body))
            {
                rejected.Add(new { id, reason = "needs an id fit for a file name, a type and a base64 body" });
                continue;
            }
            using var file = File.Create(Path.Combine(dataDir, "received", id + ".json"));
            using var w = new Utf8JsonWriter(file, Readable);
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteString("type", type);
            w.WriteString("createdAt", Text(item, "createdAt"));
            w.WriteString("receivedAt", DateTimeOffset.UtcNow);
            // A JSON body is kept as JSON for a person to read; anything else as base64.
            try
            {
                using var doc = JsonDocument.Parse(body);
                w.WritePropertyName("body");
                doc.RootElement.WriteTo(w);
            }
            catch (JsonException) { w.WriteBase64String("bodyBase64", body); }
            w.WriteEndObject();
            kept++;
        }
        Console.WriteLine($"Relay: received {kept} message(s), rejected {rejected.Count}");
        Answer(ctx, new { accepted = kept, rejected });
    }

    private static void HandOut(HttpListenerContext ctx, string dataDir)
    {
        int max = int.TryParse(ctx.Request.QueryString["max"], out var m) ? Math.Max(1, m) : 10;
        int wait = int.TryParse(ctx.Request.QueryString["wait"], out var s) ? Math.Min(Math.Max(0, s), 25) : 0;
        var until = DateTime.UtcNow.AddSeconds(wait);
        var messages = new List<object>();
        while (true)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(dataDir, "inbox"), "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                var now = DateTime.UtcNow;
                if (messages.Count >= max || (HandedOut.TryGetValue(file, out var leased) && leased > now)) continue;
                HandedOut[file] = now + Lease;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    string type = Text(doc.RootElement, "type") ?? throw new JsonException("no \"type\"");
                    string body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetRawText() : "null";
                    messages.Add(new { id, type, body = Convert.ToBase64String(Encoding.UTF8.GetBytes(body)) });
                }
                catch (Exception ex) when (ex is JsonException or IOException)
                {
                    Console.Error.WriteLine($"Relay: inbox/{Path.GetFileName(file)} skipped: {ex.Message}");
                }
            }
            if (messages.Count > 0 || DateTime.UtcNow >= until) break;
            Thread.Sleep(200);
        }
        if (messages.Count > 0) Console.WriteLine($"Relay: handed out {messages.Count} inbox message(s)");
        Answer(ctx, new { messages });
    }

    private static void Acknowledge(HttpListenerContext ctx, string dataDir)
    {
        if (ReadJson(ctx) is not { } ack || !ack.TryGetProperty("ids", out var ids) || ids.ValueKind != JsonValueKind.Array)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        int moved = 0;
        foreach (var id in ids.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : ""))
        {
            string file = Path.Combine(dataDir, "inbox", id + ".json");
            if (id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file)) continue;
            string acked = Path.Combine(dataDir, "inbox", "acked", id + ".json");
            File.Delete(acked);
            File.Move(file, acked);
            HandedOut.TryRemove(file, out _);
            moved++;
        }
        Console.WriteLine($"Relay: {moved} inbox message(s) acknowledged");
        Answer(ctx, new { acked = moved });
    }

    private static JsonElement? ReadJson(HttpListenerContext ctx)
    {
        Stream body = ctx.Request.InputStream;
        if (string.Equals(ctx.Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase)) body = new GZipStream(body, CompressionMode.Decompress);
        try { return JsonDocument.Parse(body).RootElement; }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return null; }
    }

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void Answer(HttpListenerContext ctx, object answer)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
