/*
 * Assembles streams from example captures with StreamAssembler and checks the client and server
 * sides, the chunk order and the stream's own filter. It also checks how HTTP/1 messages are split
 * and how a repeated or removed TCP segment is counted or shown as a gap. UDP gives one chunk per
 * datagram, and ARP gives no stream.
 */
using System.Text;
using NetLens.Analysis;
using NetLens.Decoding;
using NetLens.Filtering;
using NetLens.Learning;

namespace NetLens.Tests;

public class StreamTests
{
    [Fact]
    public void FollowingTheHttpExampleGivesTheRequestThenTheAnswer()
    {
        // The DNS packets come first, so the HTTP packets do not start at number 1 and the stream
        // must pick them out of a mixed list.
        var packets = TestPackets.Decode(ExamplePackets.Build("dns").Concat(ExamplePackets.Build("http")));
        var http = packets.Where(p => p.Has(ProtoFlags.Tcp)).ToList();
        var answer = http.First(p => p.SrcPort == 80 && p.TcpPayloadLen > 0);

        // Starting from the server's answer must still make the side on port 52144 the client.
        var stream = StreamAssembler.Assemble(answer, packets)!;

        Assert.Equal($"{http[0].SrcIp}:52144", stream.Client);
        Assert.Equal($"{http[0].DstIp}:80", stream.Server);
        Assert.Equal(http.Count, stream.Packets);
        Assert.Collection(stream.Chunks,
            c => Assert.True(c.FromClient && Encoding.ASCII.GetString(c.Data).StartsWith("GET /index.html HTTP/1.1")),
            c => Assert.True(!c.FromClient && Encoding.ASCII.GetString(c.Data).StartsWith("HTTP/1.1 200 OK")));
        // The stream's filter must select exactly the TCP packets, in order.
        Assert.Equal(http, packets.Where(DisplayFilter.Compile(stream.Filter)));
        Assert.Equal("<html><head><title>Exempel</title></head><body><h1>Hej från exempelservern</h1></body></html>",
            HttpMessages.ParseHttp1(stream.Chunks)[1].Body);
    }

    [Fact]
    public void TheAnswerToAHeadRequestHasNoBodyAndTheNextAnswerKeepsItsOwn()
    {
        // Builds one chunk from ASCII text with a fixed time.
        StreamChunk Chunk(bool fromClient, string text) => new(fromClient, Encoding.ASCII.GetBytes(text), 0, DateTime.UnixEpoch);

        // Both requests share one client chunk and both answers share one server chunk. The HEAD
        // answer's Content-Length: 3 must not take a body, so hej belongs to the second answer.
        var messages = HttpMessages.ParseHttp1([
            Chunk(true, "HEAD /a HTTP/1.1\r\nHost: x\r\n\r\nGET /a HTTP/1.1\r\nHost: x\r\n\r\n"),
            Chunk(false, "HTTP/1.1 200 OK\r\nContent-Length: 3\r\n\r\nHTTP/1.1 200 OK\r\nContent-Length: 3\r\n\r\nhej")]);

        Assert.Equal(["HEAD /a HTTP/1.1", "HTTP/1.1 200 OK", "GET /a HTTP/1.1", "HTTP/1.1 200 OK"], messages.Select(m => m.StartLine));
        Assert.Equal(["", "hej"], messages.Where(m => !m.FromClient).Select(m => m.Body));
    }

    [Fact]
    public void ARetransmittedSegmentIsSkippedAndCounted()
    {
        var raws = ExamplePackets.Build("tls");
        var original = StreamOf(TestPackets.Decode(raws));
        int second = SecondClientSegment(raws);
        // The segment comes again after the next one.
        raws.Insert(second + 3, raws[second]);

        var stream = StreamOf(TestPackets.Decode(raws));

        // The duplicate adds one packet and one retransmission but no bytes, so the chunk data
        // stays as before.
        Assert.Equal(1, stream.Retransmissions);
        Assert.Equal(original.Packets + 1, stream.Packets);
        Assert.Equal(original.Chunks.Select(c => c.Data), stream.Chunks.Select(c => c.Data));
    }

    [Fact]
    public void AMissingSegmentBecomesAGap()
    {
        var raws = ExamplePackets.Build("tls");
        var original = StreamOf(TestPackets.Decode(raws));
        int second = SecondClientSegment(raws);
        // The length is read before the removal, while the index still points at that segment.
        int lost = TestPackets.Decode(raws)[second].TcpPayloadLen;
        raws.RemoveAt(second);

        var stream = StreamOf(TestPackets.Decode(raws));

        var gap = Assert.Single(stream.Chunks, c => c.MissingBytes > 0);
        Assert.True(gap.FromClient);
        Assert.Equal(lost, gap.MissingBytes);
        // The client's bytes after the hole still follow it.
        var after = stream.Chunks[stream.Chunks.IndexOf(gap) + 1];
        Assert.True(after.FromClient && after.Data.Length > 0);
        // ClientBytes falls by exactly the lost payload.
        Assert.Equal(original.ClientBytes - lost, stream.ClientBytes);
    }

    [Fact]
    public void UdpDatagramsAreChunksAndOtherPacketsHaveNoStream()
    {
        var packets = TestPackets.Decode(ExamplePackets.Build("dns").Concat(ExamplePackets.Build("arp")));

        // The stream started from packets[1] has the first query's sender as client and holds one
        // chunk in each direction.
        var stream = StreamAssembler.Assemble(packets[1], packets)!;

        Assert.False(stream.Tcp);
        Assert.Equal($"{packets[0].SrcIp}:{packets[0].SrcPort}", stream.Client);
        Assert.Equal(new[] { true, false }, stream.Chunks.Select(c => c.FromClient));
        // An ARP packet, which is neither TCP nor UDP, yields null.
        Assert.Null(StreamAssembler.Assemble(packets.First(p => p.Has(ProtoFlags.Arp)), packets));
    }

    /// <summary>
    /// Each stream here is followed from the first TCP packet in the list.
    /// </summary>
    private static AssembledStream StreamOf(List<PacketRecord> packets) =>
        StreamAssembler.Assemble(packets.First(p => p.Has(ProtoFlags.Tcp)), packets)!;

    /// <summary>Index of the client's second data segment in the "tls" example.</summary>
    private static int SecondClientSegment(List<NetLens.Capture.RawPacket> raws) =>
        TestPackets.Decode(raws).Where(p => p.DstPort == 443 && p.TcpPayloadLen > 0).ElementAt(1).Number - 1;
}
