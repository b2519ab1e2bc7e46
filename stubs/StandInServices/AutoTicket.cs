// Stand-in for SOLMEVIO's AutoTicket service, the receiver of UptimePier's error reports
// (UptimePier.Core.Logging.AutoTicketLogging). It listens on 127.0.0.1 only and keeps every report
// it receives, as sent, in its own JSON file in the data folder for a person to read.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

static class AutoTicket
{
    private static readonly JsonSerializerOptions Readable = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Starts answering on http://127.0.0.1:port/ and returns; POST /tickets takes one report.</summary>
    public static void Run(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        StandIn.Serve("AutoTicket", port, ctx => Handle(ctx, dataDir));
        Console.WriteLine($"AutoTicket stand-in on http://127.0.0.1:{port}/, reports kept in {Path.GetFullPath(dataDir)}");
    }

    private static void Handle(HttpListenerContext ctx, string dataDir)
    {
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url!.AbsolutePath != "/tickets")
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        JsonElement report;
        try { report = JsonDocument.Parse(reader.ReadToEnd()).RootElement; }
        catch (JsonException)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        // One file per report, named by the time it arrived; a counter keeps two in the same
        // millisecond apart.
        string name = $"ticket-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}";
        string file = Path.Combine(dataDir, name + ".json");
        for (int n = 2; File.Exists(file); n++) file = Path.Combine(dataDir, $"{name}-{n}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(report, Readable));
        Console.WriteLine($"AutoTicket: report kept in {Path.GetFileName(file)}");
        ctx.Response.StatusCode = 201;
        var answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id = Path.GetFileNameWithoutExtension(file) }));
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
    }
}
