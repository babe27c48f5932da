/*
 * Checks display filters. Compiled filters must select and reject the right example packets, and
 * Validate must point at the bad character. Every field that the full decoder offers a filter for
 * must select the packet the field came from, including hand-built IPv4 packets.
 */
using System.Text;
using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Filtering;

namespace NetLens.Tests;

public class FilterTests
{
    [Fact]
    public void AFilterMatchesMissesAndPointsAtItsError()
    {
        var packets = TestPackets.Example("dns").Concat(TestPackets.Example("http")).ToList();
        var match = DisplayFilter.Compile("dns and udp.port == 53")!;
        Assert.Equal(6, packets.Count(match));
        Assert.DoesNotContain(packets, new Predicate<NetLens.Decoding.PacketRecord>(DisplayFilter.Compile("tcp.port == 443")!));

        // Positions are zero-based: "dns or tcp.port == " is 19 characters long, so 19 is where 8o
        // starts.
        var error = DisplayFilter.Validate("dns or tcp.port == 8o");
        Assert.NotNull(error);
        Assert.Equal(19, error.Position);
        Assert.Null(DisplayFilter.Validate("ip.addr == 192.168.1.0/24 || http"));
    }

    /// <summary>
    /// "Filtrera på detta" on any field keeps the packet the field came from: TCP flags that are
    /// off, a port-80 segment without an HTTP start line, and an mDNS name in UTF-8.
    /// </summary>
    [Fact]
    public void AFieldsFilterKeepsThePacketItCameFrom()
    {
        byte[] name = Encoding.UTF8.GetBytes("Annas’s iPhone");
        // The UDP length, 26 + name.Length, covers the whole array. The curly apostrophe takes
        // three UTF-8 bytes, so the 14-character name gives 16 bytes and a total of 42.
        byte[] mdns = [0x14, 0xE9, 0x14, 0xE9, 0, (byte)(26 + name.Length), 0, 0,
            0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, (byte)name.Length, .. name, 0, 0, 1, 0, 1];
        byte[] body = [0xC0, 0, 0, 80, 0, 0, 0, 1, 0, 0, 0, 1, 0x50, 0x18, 0xFF, 0xFF, 0, 0, 0, 0, .. "<p>hej</p>"u8];
        var packets = TestPackets.Example("http").Concat(TestPackets.Decode([Ip(17, mdns), Ip(6, body)]));

        foreach (var p in packets)
            foreach (var field in Flatten(FullDecoder.Decode(p)).Where(f => f.FilterExpr is not null))
                Assert.True(DisplayFilter.Compile(field.FilterExpr!)!(p), $"paket {p.Number}, {field.Name}: {field.FilterExpr}");
    }

    /// <summary>A raw IPv4 packet (link type 228) from 192.168.1.20 to 192.168.1.1.</summary>
    private static RawPacket Ip(byte protocol, byte[] payload)
    {
        int total = 20 + payload.Length;
        // The total length counts the 20-byte header plus the payload, high byte first: the
        // 30-byte body gives 50.
        byte[] data = [0x45, 0, (byte)(total >> 8), (byte)total, 0, 0, 0, 0, 64, protocol, 0, 0, 192, 168, 1, 20, 192, 168, 1, 1, .. payload];
        return new RawPacket(DateTime.UtcNow, 228, data, data.Length);
    }

    /// <summary>
    /// Walks depth-first, each node before its children.
    /// </summary>
    private static IEnumerable<FieldNode> Flatten(IEnumerable<FieldNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));
}
