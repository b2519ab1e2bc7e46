// Stand-in for SOLMEVIO's Ratchet update service, which the Ratchet client (stubs/SOLMEVIO.Tools/
// Ratchet.cs) asks. It listens on 127.0.0.1 only and answers from versions.json in its data folder,
// which a person edits (it is read again on every request), and records each add in adds.jsonl.
using System.Net;
using System.Text;
using System.Text.Json;

static class Ratchet
{
    private const string VersionsHelp =
        "// Versions the Ratchet stand-in answers with, per product; edit and save, each request reads this file again.\n" +
        "// \"UptimePier\": { \"latest\": \"1.1.0\", \"minimum\": \"1.0.0\", \"releaseNotesUrl\": \"https://...\", \"message\": \"text, may hold https links\" }\n" +
        "{\n}\n";

    /// <summary>Starts answering on http://127.0.0.1:port/ and returns:
    /// GET /products/{product}/versions gives that product's entry in versions.json (404 if none);
    /// POST /products/{product}/adds records an add.</summary>
    public static void Run(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        string versions = Path.Combine(dataDir, "versions.json");
        if (!File.Exists(versions)) File.WriteAllText(versions, VersionsHelp);
        // A versions.json that does not parse is the person's to fix: the client sees a 500.
        StandIn.Serve("Ratchet", port, ctx => Handle(ctx, dataDir));
        Console.WriteLine($"Ratchet stand-in on http://127.0.0.1:{port}/, answering from {Path.GetFullPath(versions)}");
    }

    private static void Handle(HttpListenerContext ctx, string dataDir)
    {
        // "/products/UptimePier/versions" -> ["products", "UptimePier", "versions"]
        var parts = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/');
        string method = ctx.Request.HttpMethod;
        if (parts.Length != 3 || parts[0] != "products")
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        string product = Uri.UnescapeDataString(parts[1]);
        if (method == "GET" && parts[2] == "versions")
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "versions.json")), options);
            Console.WriteLine($"Ratchet: {product} {ctx.Request.QueryString["current"]} asked for versions");
            if (!doc.RootElement.TryGetProperty(product, out var entry))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var body = Encoding.UTF8.GetBytes(entry.GetRawText());
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
        else if (method == "POST" && parts[2] == "adds")
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            using var sent = JsonDocument.Parse(reader.ReadToEnd());
            string? version = sent.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            string line = JsonSerializer.Serialize(new { time = DateTime.UtcNow, product, version });
            File.AppendAllText(Path.Combine(dataDir, "adds.jsonl"), line + "\n");
            Console.WriteLine($"Ratchet: added {product} {version}");
            ctx.Response.StatusCode = 201;
        }
        else ctx.Response.StatusCode = 404;
    }
}
