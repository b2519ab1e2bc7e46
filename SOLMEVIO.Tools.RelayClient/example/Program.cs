// The relay client in short: `relay-example <relay url> <token> [seconds]` queues a few messages,
// handles what the relay's inbox holds, and prints the status every two seconds until the time is up.
using System.Text;
using SOLMEVIO.Tools.RelayClient;

// Runs a relay client against the given URL and token for a set time: it starts the background
// pipeline, queues two typed messages and one raw one, prints the status every two seconds, then
// stops and prints the final figures. Inbox messages go to PrintingHandler, which prints each one
// and reports it handled.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: relay-example <relay url> <token> [seconds, default 20]");
    return 2;
}
// int.Parse throws on a non-numeric third argument. The loop below steps two seconds at a time, so
// 5 gives prints at 0, 2 and 4, about six seconds.
var seconds = args.Length > 2 ? int.Parse(args[2]) : 20;
var client = RelayClient.Create(new RelayClientOptions
{
    BaseUrl = args[0],
    TokenProvider = _ => Task.FromResult(args[1]),
    OutboxPath = Path.Combine("relay-example", "outbox.db"),
    MaxBatchAge = TimeSpan.FromSeconds(1),
    MinBackoff = TimeSpan.FromSeconds(1),
    MaxBackoff = TimeSpan.FromSeconds(4),
    LicenceRetryInterval = TimeSpan.FromSeconds(5),
    InboxWaitSeconds = 2,
}, new PrintingHandler(), null);
client.Start();

client.TryEnqueue(new Hello("first", DateTime.UtcNow));
client.TryEnqueue(new Hello("second", DateTime.UtcNow));
// This overload takes the wire type name and the body bytes directly, without the type namer or
// the serialiser.
client.TryEnqueue("example.note", Encoding.UTF8.GetBytes("{\"text\":\"raw bytes, typed by hand\"}"));

for (var t = 0; t < seconds; t += 2)
{
    Print(client.GetStatus());
    await Task.Delay(2000);
}
// StopAsync waits for the drain and closes the outbox, so the status printed afterwards shows the
// last figures read before the close.
await client.StopAsync();
Print(client.GetStatus());
return 0;

static void Print(RelayStatus s) =>
    Console.WriteLine($"queued {s.QueuedItems} ({s.QueuedBytes} B), sent {s.SentItems}, handled {s.HandledInboxMessages}, " +
                      $"dead {s.DeadLetters}, last error {s.LastError} {s.LastErrorAt:HH:mm:ss} {s.LastErrorMessage}, last success {s.LastSuccessAt:HH:mm:ss}");

[MessageIdentity("example.hello")]
record Hello(string Text, DateTime At);

class PrintingHandler : IRelayInboxHandler
{
    public Task<RelayHandleResult> HandleAsync(RelayInboxMessage message, CancellationToken ct)
    {
        Console.WriteLine($"inbox: {message.Type} {message.Id}: {Encoding.UTF8.GetString(message.Body.ToArray())}");
        // Handled has the id recorded and acknowledged, so a redelivery is only acknowledged
        // again.
        return Task.FromResult(RelayHandleResult.Handled);
    }
}
