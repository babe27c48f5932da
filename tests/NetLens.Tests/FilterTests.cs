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

        var error = DisplayFilter.Validate("dns or tcp.port == 8o");
        Assert.NotNull(error);
        Assert.Equal(19, error.Position);
        Assert.Null(DisplayFilter.Validate("ip.addr == 192.168.1.0/24 || http"));
    }
}
