/*
 * Performs an SNMP v2c GET for one OID over UDP. GetAsync checks the OID and builds a BER request
 * that carries a random request ID. It sends the request to the first resolved address and waits
 * for a single datagram until the timeout. ParseResponse then walks the reply's nested TLVs, each
 * with its own cursor, and turns the single value into a string. Malformed bytes raise index,
 * argument or overflow errors inside parsing, and these surface as ProbeException.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UptimePier.Core.Checks;

/// <summary>
/// SNMP v2c get for one OID, with the BER encoding and decoding done by hand.
/// </summary>
public static class Snmp
{
    public static bool IsValidOid(string oid)
    {
        // Requires dotted decimal with at least two arcs and an optional leading dot. Every arc
        // must have 1 to 9 ASCII digits, so it fits uint.Parse in EncodeOid. The first arc must be
        // 0 to 2, and the second must be below 40 unless the first is 2. For example, ".1.3.6.1"
        // passes, while "3.1", "1.40" and "1..3" fail.
        if (oid is not { Length: > 0 })
            return false;
        string[] arcs = oid.TrimStart('.').Split('.');
        return arcs.Length >= 2
            && arcs.All(p => p is { Length: > 0 } && p.All(char.IsAsciiDigit) && p.Length < 10)
            && int.Parse(arcs[0]) <= 2
            && (int.Parse(arcs[0]) == 2 || long.Parse(arcs[1]) < 40);
    }

    /// <summary>
    /// SNMP GetRequest for one OID.
    /// BER is TLV: tag, length, value; constructed types nest. INTEGER is
    /// big-endian and minimal-length, OIDs are 40*X+Y then base-128 arcs.
    /// VarBind = SEQUENCE { OID, NULL }.
    /// </summary>
    public static byte[] BuildGetRequest(int requestId, string community, string oid)
    {
        // The varbind's value slot is an empty NULL (tag 5, length 0), so OID 1.3 encodes as 30 05
        // 06 01 2B 05 00.
        byte[] varBind = Seq(Concat(Tlv(6, EncodeOid(oid)), Tlv(5, Array.Empty<byte>()))); // NULL value
        // The fields are request ID, error-status 0 and error-index 0, followed by the varbind
        // list, a SEQUENCE holding the one varbind.
        byte[] pdu = Tlv(0xA0, Concat(Int(requestId), Int(0), Int(0), Seq(varBind)));       // GetRequest
        // Version INTEGER 1 denotes v2c; the community follows as an OCTET STRING of ASCII bytes.
        return Seq(Concat(Int(1), Tlv(4, Encoding.ASCII.GetBytes(community)), pdu));       // v2c
    }

    /// <summary>
    /// Parses a GetResponse into a display string. Only the types the checks care
    /// about (numeric INTEGER / Counter32 / TimeTicks, string, OID); anything else
    /// — and every malformed packet — is <see cref="ProbeException"/>.
    /// </summary>
    public static string ParseResponse(byte[] data, int expectedRequestId)
    {
        try
        {
            int i = 0;
            Node msg = Read(data, ref i);       // outer SEQUENCE
            // m, p, b and bb are cursors into each nested node's own value array, which Read
            // copies out. The version and community are read only to step past them.
            int m = 0;
            Read(msg.Value, ref m);             // version, ignored
            Read(msg.Value, ref m);             // community

            Node pdu = Read(msg.Value, ref m);
            // 0xA2 is the GetResponse tag; any other PDU type is refused.
            if (pdu.Tag != 0xA2)
                throw new ProbeException("The device sent an unexpected SNMP reply.");

            int p = 0;
            Node reqId = Read(pdu.Value, ref p);
            // The random ID chosen in GetAsync must come back unchanged, so a datagram answering
            // any other request is not parsed further.
            if (DecodeInt(reqId.Value) != expectedRequestId)
                throw new ProbeException("The SNMP reply belongs to another request.");

            Node err = Read(pdu.Value, ref p);
            long status = DecodeInt(err.Value);
            Read(pdu.Value, ref p); // error-index
            // The error-index was read first only to advance the cursor; a nonzero error-status is
            // reported by its number.
            if (status != 0)
                throw new ProbeException($"The device answered with SNMP error {status}.");

            Node bindings = Read(pdu.Value, ref p);
            int b = 0;
            // Only the first varbind is read, because the request asks for exactly one OID.
            Node bind = Read(bindings.Value, ref b);
            int bb = 0;
            Read(bind.Value, ref bb);                // name
            Node value = Read(bind.Value, ref bb);
            switch (value.Tag)
            {
                case 0x02: return DecodeInt(value.Value).ToString();
                case 0x04: return Encoding.UTF8.GetString(value.Value);
                // Counter32, Gauge32, TimeTicks and Counter64 are unsigned. For example, 00 FF
                // decodes to 255, whereas DecodeInt would read a lone FF as -1.
                case 0x41 or 0x42 or 0x43 or 0x46: return DecodeUnsigned(value.Value).ToString();
                case 0x06: return string.Join('.', DecodeOid(value.Value));
                case 0x80 or 0x81 or 0x82: // noSuchObject / noSuchInstance / endOfMibView
                    throw new ProbeException("The device has no such object (check the OID).");
                default:
                    throw new ProbeException("The device sent a value UptimePier cannot read.");
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            throw new ProbeException("The SNMP reply could not be read.");
        }
    }

    public static async Task<string> GetAsync(
        string host, int port, string community, string oid, int timeoutMs, CancellationToken ct)
    {
        if (!IsValidOid(oid))
            throw new ProbeException("The OID is not valid (like 1.3.6.1.2.1.1.3.0).");

        // The lower bound of 1 keeps the ID positive and nonzero; Int encodes it in one to four
        // bytes.
        int id = Random.Shared.Next(1, int.MaxValue);
        byte[] request = BuildGetRequest(id, community, oid);
        try
        {
            // Resolve first, then connect to an IPAddress: the UdpClient(host, port)
            // constructor resolves with a sync DNS call that can hang the task.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            if (addresses.Length == 0)
                throw new ProbeException("The name could not be resolved.");

            using var udp = new UdpClient(addresses[0].AddressFamily);
            // The socket is created for the first address's family, IPv4 or IPv6, and connected so
            // that send and receive use that one endpoint.
            udp.Connect(addresses[0], port);
            await udp.SendAsync(request, ct).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers only the wait for the reply; DNS resolution and sending are
            // bounded by the caller's token alone.
            timeout.CancelAfter(timeoutMs);
            UdpReceiveResult received = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            return ParseResponse(received.Buffer, id);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This runs only when the linked timeout fired while the caller had not cancelled.
            // Integer division means 2500 ms shows as 2 s.
            throw new ProbeException($"No SNMP answer within {timeoutMs / 1000} s (wrong community or SNMP off?).");
        }
        catch (SocketException ex)
        {
            throw new ProbeException($"SNMP failed ({ex.SocketErrorCode}).");
        }
    }

    // ---- BER plumbing ------------------------------
    private readonly record struct Node(byte Tag, byte[] Value);

    private static Node Read(byte[] data, ref int pos)
    {
        // Reads one TLV at pos and moves pos past it. A length byte below 0x80 is the length
        // itself. Otherwise its low 7 bits count the length bytes that follow, here 1 to 3; for
        // example, 82 01 04 means 260.
        byte tag = data[pos++];
        int len = data[pos++];
        if ((len & 0x80) != 0)
        {
            int count = len & 0x7F;
            if (count == 0 || count > 3)
                throw new ArgumentException("bad length");
            len = 0;
            for (int k = 0; k < count; k++)
                len = (len << 8) | data[pos++];
        }
        // Three length bytes cannot make len negative, but a value reaching past the array end
        // marks a truncated packet.
        if (len < 0 || pos + len > data.Length)
            throw new ArgumentException("truncated");
        byte[] value = data.AsSpan(pos, len).ToArray();
        pos += len;
        return new Node(tag, value);
    }

    private static byte[] Tlv(byte tag, byte[] value)
    {
        // This mirrors Read's length forms. A length under 128 takes one byte, under 256 takes
        // 0x81 plus one byte, and anything longer takes 0x82 plus two big-endian bytes.
        byte[] len = value.Length < 128 ? new[] { (byte)value.Length }
                   : value.Length < 256 ? new byte[] { 0x81, (byte)value.Length }
                   : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
        return Concat(new[] { tag }, len, value);
    }

    private static byte[] Seq(byte[] content) => Tlv(0x30, content);

    private static byte[] Concat(params byte[][] parts) =>
        parts.SelectMany(x => x).ToArray();

    private static byte[] Int(int value)
    {
        var bytes = new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        int i = 0;
        // Drops leading bytes that only repeat the sign and always keeps at least one. So 1
        // becomes 01, -1 becomes FF, and 128 stays 00 80, because dropping the 00 would make it
        // negative.
        while (i < 3 && ((bytes[i] == 0x00 && (bytes[i + 1] & 0x80) == 0) ||
                         (bytes[i] == 0xFF && (bytes[i + 1] & 0x80) != 0)))
        {
            i++;
        }
        return Tlv(0x02, bytes[i..]);
    }

    private static long DecodeInt(byte[] v)
    {
        if (v.Length == 0 || v.Length > 8)
            throw new ArgumentException("bad int");
        // Starting from all ones when the top bit is set sign-extends the shifts; FF 7F gives
        // -256|127 = -129.
        long x = (v[0] & 0x80) != 0 ? -1 : 0;
        foreach (byte b in v)
            x = (x << 8) | b;
        return x;
    }

    private static ulong DecodeUnsigned(byte[] v)
    {
        if (v.Length > 9) // a sign pad byte can follow 8 value bytes
            throw new ArgumentException("bad uint");
        // There is no sign handling. A leading 00 pad contributes nothing, so 00 FF FF FF FF gives
        // 4294967295.
        ulong x = 0;
        foreach (byte b in v)
            x = (x << 8) | b;
        return x;
    }

    private static byte[] EncodeOid(string oid)
    {
        uint[] arcs = oid.TrimStart('.').Split('.').Select(uint.Parse).ToArray();
        var body = new List<byte>();
        // X and Y share one number, 40*X+Y, so 1.3 gives 2B. Each arc is then emitted in base-128,
        // most significant group first, with the high bit set on every byte but the last. The
        // stack reverses the low-first extraction, so 840 becomes 86 48.
        foreach (uint arc in new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2)))
        {
            var stack = new Stack<byte>();
            uint x = arc;
            stack.Push((byte)(x & 0x7F));
            x >>= 7;
            for (; x > 0; x >>= 7)
                stack.Push((byte)((x & 0x7F) | 0x80));
            body.AddRange(stack);
        }
        return body.ToArray();
    }

    private static List<string> DecodeOid(byte[] v)
    {
        // The first byte splits back into X and Y, so 2B gives 1 and 3. An empty value throws
        // IndexOutOfRangeException, which ParseResponse turns into a ProbeException.
        var arcs = new List<string> { (v[0] / 40).ToString(), (v[0] % 40).ToString() };
        long x = 0;
        // Collects 7 bits per byte until a byte without the continuation bit closes the arc, so 86
        // 48 gives 6*128+72 = 840.
        foreach (byte b in v[1..])
        {
            x = (x << 7) | (b & 0x7F);
            if ((b & 0x80) == 0) // base-128: last byte is the arc's least significant 7 bits
            {
                arcs.Add(x.ToString());
                x = 0;
            }
        }
        return arcs;
    }
}
