using NetLens.Capture;

namespace NetLens.Tests;

public class StartPageTests
{
    /// <summary>Job 1: the network cards as the Start page lists them and picks the first one shown.</summary>
    [Fact]
    public void ACardWithAGatewayLeadsAndLoopbackIsListedAsVirtual()
    {
        var cards = NpcapInfo.GetInterfaces();
        Assert.Contains(cards, c => c.DeviceName == NpcapInfo.LoopbackDevice && c.IsVirtual);
        Assert.Equal(cards.Any(c => c.HasGateway), cards[0].HasGateway);
    }
}
