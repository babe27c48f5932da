using NetLens.Decoding;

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
        Assert.Equal(syn.Data.Length, syn.OriginalLength);

        var get = packets.First(p => p.Protocol == "HTTP");
        Assert.Contains("GET", get.Info);

        var layers = FullDecoder.Decode(get);
        // The TCP destination port sits at bytes 36–37 of an Ethernet frame with a 20-byte IP header.
        var field = FullDecoder.FindField(layers, 36);
        Assert.NotNull(field);
        Assert.Equal(36, field.Offset);
        Assert.Equal(2, field.Length);
        Assert.Contains("80", field.Value);
        Assert.Contains(layers, l => l.IsLayer && l.Name.Contains("HTTP"));
    }
}
