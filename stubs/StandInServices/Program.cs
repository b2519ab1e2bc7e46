// The stand-in services (see each file's top): `standin-services <service> <port> <data folder>`
// runs one on 127.0.0.1 until the process is stopped.
using System.Net;
if (args.Length != 3 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: standin-services autoticket|ratchet|relay <port> <data folder>");
    return 2;
}
switch (args[0])
{
    case "autoticket": AutoTicket.Run(port, args[2]); break;
    case "ratchet": Ratchet.Run(port, args[2]); break;
    case "relay": Relay.Run(port, args[2]); break;
    default:
        Console.Error.WriteLine($"unknown service: {args[0]}");
        return 2;
}
Thread.Sleep(Timeout.Infinite);
return 0;

/// <summary>The listener loop AutoTicket and Ratchet share: one request at a time on 127.0.0.1,
/// a handler that throws answers 500.</summary>
static class StandIn
{
    public static void Serve(string name, int port, Action<HttpListenerContext> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                try { handle(ctx); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(name + ": " + ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                finally { ctx.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
    }
}
