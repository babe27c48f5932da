using System.Net;
using NetLens.Decoding;

namespace NetLens.Analysis;

/// <summary>
/// A non-zero MissingBytes marks a chunk after a gap. HttpMessages.Join leaves such chunks out.
/// </summary>
public sealed record StreamChunk(bool FromClient, byte[] Data, int MissingBytes, DateTime Time);

/// <summary>En sammanhängande anslutning: klientens bytes och serverns bytes var för sig.</summary>
public sealed class AssembledStream
{
    public required string Client { get; init; }
    public required string Server { get; init; }
    /// <summary>TCP eller UDP.</summary>
    public required bool Tcp { get; init; }
    public long ClientBytes { get; set; }
    public long ServerBytes { get; set; }
    /// <summary>Paket med samma sekvensnummer – en sändning som inte gick fram och därför skickades om.</summary>
    public int Retransmissions { get; set; }
    public int Packets { get; set; }
    public bool Truncated { get; set; }
    public required string Filter { get; init; }

    public List<StreamChunk> Chunks { get; } = new();
}

/// <summary>
/// Sätter ihop paketen i en anslutning till klientens och serverns bytes i ordning.
/// </summary>
public static class StreamAssembler
{
    private const int MaxBytes = 4 * 1024 * 1024;

    private static void Add(AssembledStream s, bool fromClient, byte[] data, DateTime time, ref long total)
    {
        // Empty data changes neither the counters nor the chunk list.
        if (data.Length == 0) return;
        total += data.Length;
        if (fromClient) s.ClientBytes += data.Length; else s.ServerBytes += data.Length;

        // Slå ihop det som kommer direkt efter varandra från samma håll – annars blir det tusentals småbitar.
        if (s.Chunks.Count > 0)
        {
            var last = s.Chunks[^1];
            // Only a gap-free chunk from the same direction is extended. The merged chunk keeps
            // the first chunk's time. Each merge copies both arrays.
            if (last is not null && last.MissingBytes == 0 && last.FromClient == fromClient)
            {
                var combined = new byte[last.Data.Length + data.Length];
                last.Data.CopyTo(combined, 0);
                data.CopyTo(combined, last.Data.Length);
                s.Chunks[^1] = last with { Data = combined };
                return;
            }
        }
        s.Chunks.Add(new StreamChunk(fromClient, data, 0, time));
    }

    /// <summary>
    /// Sätter ihop anslutningen som <paramref name="packet"/> hör till, eller null när paketet inte hör till
    /// någon TCP- eller UDP-ström.
    /// </summary>
    public static AssembledStream? Assemble(PacketRecord packet, IEnumerable<PacketRecord> packets)
    {
        if (packet.SrcIp is not { } a || packet.DstIp is not { } b || packet.SrcPort < 0 || packet.DstPort < 0) return null;
        bool tcp = packet.Has(ProtoFlags.Tcp);
        if (!tcp && !packet.Has(ProtoFlags.Udp)) return null;
        int portA = packet.SrcPort, portB = packet.DstPort;

        // The connection's packets in capture order, each with its payload and whether A sent it.
        var taken = new List<(PacketRecord P, TransportPayload L, bool FromA)>();
        foreach (var p in packets)
        {
            if (!p.Has(tcp ? ProtoFlags.Tcp : ProtoFlags.Udp) || p.SrcIp is null || p.DstIp is null) continue;
            bool fromA = p.SrcIp.Equals(a) && p.SrcPort == portA && p.DstIp.Equals(b) && p.DstPort == portB;
            if (!fromA && !(p.SrcIp.Equals(b) && p.SrcPort == portB && p.DstIp.Equals(a) && p.DstPort == portA)) continue;
            if (PayloadLocator.Locate(p) is not { } l || l.Tcp != tcp) continue;
            taken.Add((p, l, fromA));
        }
        if (taken.Count == 0) return null;

        // The client sent the first SYN (without ACK); without one, the first packet's sender.
        var syn = taken.FirstOrDefault(t => (t.L.Flags & 0x12) == 0x02);
        bool clientIsA = syn.P is not null ? syn.FromA : taken[0].FromA;
        string protocol = tcp ? "tcp" : "udp";
        var s = new AssembledStream
        {
            Client = clientIsA ? Endpoint(a, portA) : Endpoint(b, portB),
            Server = clientIsA ? Endpoint(b, portB) : Endpoint(a, portA),
            Tcp = tcp,
            Packets = taken.Count,
            // The same form as Conversation.Filter, so both give the same packets.
            Filter = $"{protocol} och ip.addr == {a} och ip.addr == {b} och port == {portA} och port == {portB}",
        };

        long total = 0;
        if (!tcp)
        {
            // Varje datagram är en egen bit, i den ordning de fångades.
            foreach (var (p, l, fromA) in taken)
            {
                if (l.Length == 0) continue;
                if (total + l.Length > MaxBytes) { s.Truncated = true; break; }
                bool fromClient = fromA == clientIsA;
                total += l.Length;
                if (fromClient) s.ClientBytes += l.Length; else s.ServerBytes += l.Length;
                s.Chunks.Add(new StreamChunk(fromClient, p.Data.AsSpan(l.Offset, l.Length).ToArray(), 0, p.TimestampUtc));
            }
            return s;
        }

        // TCP: each direction in sequence order, then both merged in capture order.
        var client = Pieces(s, taken.Where(t => t.FromA == clientIsA).Select(t => (t.P, t.L)).ToList());
        var server = Pieces(s, taken.Where(t => t.FromA != clientIsA).Select(t => (t.P, t.L)).ToList());
        int ci = 0, si = 0;
        while (ci < client.Count || si < server.Count)
        {
            bool fromClient = si == server.Count || ci < client.Count && client[ci].P.Number < server[si].P.Number;
            var (missing, data, from) = fromClient ? client[ci++] : server[si++];
            if (total + data.Length > MaxBytes) { s.Truncated = true; break; }
            // A hole is a chunk of its own with no data, so the next data starts a new chunk.
            if (missing > 0) s.Chunks.Add(new StreamChunk(fromClient, [], missing, from.TimestampUtc));
            Add(s, fromClient, data, from.TimestampUtc, ref total);
        }
        return s;
    }

    /// <summary>
    /// One direction's bytes in sequence order: each piece is the bytes missing before it (0 for none)
    /// and the new data of one segment. A segment whose bytes were all taken counts as a retransmission.
    /// </summary>
    private static List<(int Missing, byte[] Data, PacketRecord P)> Pieces(AssembledStream s, List<(PacketRecord P, TransportPayload L)> segments)
    {
        var pieces = new List<(int, byte[], PacketRecord)>();
        // A FIN without data still tells where the data ended, so a hole before it shows.
        var carrying = segments.Where(t => t.L.Length > 0 || (t.L.Flags & 0x01) != 0).ToList();
        if (carrying.Count == 0) return pieces;
        // Data starts one after the SYN's number; without a SYN, at the lowest number seen.
        // Differences are taken as int so the numbers may wrap past 2^32.
        var syn = segments.FirstOrDefault(t => (t.L.Flags & 0x02) != 0);
        uint start = syn.P is not null
            ? syn.L.Seq + 1
            : carrying.Select(t => t.L.Seq).Aggregate((low, seq) => (int)(seq - low) < 0 ? seq : low);
        uint next = start;
        foreach (var (p, l) in carrying.OrderBy(t => (int)(t.L.Seq - start)))
        {
            int ahead = (int)(l.Seq - next);
            if (ahead + l.Length <= 0)
            {
                if (l.Length > 0) s.Retransmissions++;
                continue;
            }
            int skip = Math.Max(0, -ahead);
            pieces.Add((Math.Max(0, ahead), p.Data.AsSpan(l.Offset + skip, l.Length - skip).ToArray(), p));
            next = l.Seq + (uint)l.Length;
        }
        return pieces;
    }

    private static string Endpoint(IPAddress ip, int port) => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]:{port}" : $"{ip}:{port}";
}
