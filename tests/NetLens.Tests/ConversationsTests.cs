/*
 * Runs the http and ping examples through an Analyzer and checks each conversation against its own
 * display filter: the filter must select exactly its packet count, and the byte totals must match
 * each direction.
 */
using NetLens.Analysis;
using NetLens.Filtering;
using NetLens.Learning;

namespace NetLens.Tests;

public class ConversationsTests
{
    [Fact]
    public void EachConversationCountsBothDirectionsAndItsFilterShowsItsPackets()
    {
        var packets = TestPackets.Decode(ExamplePackets.Build("http").Concat(ExamplePackets.Build("ping")));
        var analyzer = new Analyzer();
        foreach (var p in packets) analyzer.Add(p);

        Assert.Equal(["TCP", "ICMP"], analyzer.Conversations.Values.Select(c => c.Protocol));
        foreach (var c in analyzer.Conversations.Values)
        {
            var shown = packets.Where(DisplayFilter.Compile(c.Filter)).ToList();
            Assert.Equal(c.Packets, shown.Count);
            // Direction is decided by source address, and OriginalLength is summed as long.
            Assert.Equal(shown.Where(p => c.AddressA.Equals(p.SrcIp)).Sum(p => (long)p.OriginalLength), c.BytesAtoB);
            Assert.Equal(shown.Where(p => c.AddressB.Equals(p.SrcIp)).Sum(p => (long)p.OriginalLength), c.BytesBtoA);
        }
    }
}
