/*
 * Decodes example and hand-built frames and checks both the list-level record (protocol, category,
 * flags, ports, info) and the FullDecoder field tree, including how FindField maps a byte offset
 * to the row covering it.
 */
using NetLens.Decoding;
using NetLens.Capture;

namespace NetLens.Tests;

public class DecodingTests
{
    [Fact]
    public void HttpExampleFillsTheListColumnsAndTheFieldTree()
    {
        var packets = TestPackets.Example("http");
        var syn = packets[0];
        Assert.Equal("TCP", syn.Protocol);
        Assert.Equal(PacketCategory.TcpHandshake, syn.Category);
        Assert.True(syn.Has(ProtoFlags.Tcp) && syn.Has(ProtoFlags.IPv4));
        Assert.Equal(80, syn.DstPort);
        // The example frames are stored whole, so the captured and original lengths agree.
        Assert.Equal(syn.Data.Length, syn.OriginalLength);

        var get = packets.First(p => p.Protocol == "HTTP");
        Assert.Contains("GET", get.Info);

        var layers = FullDecoder.Decode(get);
        // The TCP destination port sits at bytes 36–37 of an Ethernet frame with a 20-byte IP header.
        var field = FullDecoder.FindField(layers, 36);
        Assert.NotNull(field);
        // FindField returns the row for the port itself, with its two-byte extent, and not an
        // enclosing layer.
        Assert.Equal(36, field.Offset);
        Assert.Equal(2, field.Length);
        Assert.Contains("80", field.Value);
        Assert.Contains(layers, l => l.IsLayer && l.Name.Contains("HTTP"));
    }

    [Fact]
    public void IPv6ExtensionHeaderBytesFindTheirRow()
    {
        // An MLDv2 report: Ethernet, IPv6 (fe80::1 → ff02::16), hop-by-hop with router alert, ICMPv6 type 143.
        var frame = Convert.FromHexString(
            "333300000016" + "020000000001" + "86DD" +
            "60000000" + "0024" + "00" + "01" + "FE800000000000000000000000000001" + "FF020000000000000000000000000016" +
            "3A00" + "050200000100" +
            "8F000000" + "00000001" + "04000000" + "FF0200000000000000000000000000FB");
        var packet = TestPackets.Decode([new RawPacket(DateTime.UtcNow, 1, frame, frame.Length)])[0];
        var layers = FullDecoder.Decode(packet);
        // The 14-byte Ethernet header plus the fixed 40-byte IPv6 header put the 8-byte hop-by-hop
        // header at bytes 54–61, so offset 58 falls inside it and not in ICMPv6.
        var field = FullDecoder.FindField(layers, 58);
        Assert.NotNull(field);
        Assert.Equal("Tilläggshuvud: Hop-by-hop", field.Name);
    }
}
