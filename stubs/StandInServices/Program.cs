// The stand-in services (see each file's top): `standin-services <service> <port> <data folder>`
// runs one on 127.0.0.1 until the process is stopped.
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
