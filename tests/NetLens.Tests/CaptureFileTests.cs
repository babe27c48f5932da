/*
 * Writes an example capture to a temporary folder as pcapng and as pcap, reads each file back, and
 * checks that comments, bytes, timestamps and lengths survive, and that pcap leaves out packets of
 * a different link type.
 */
using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Files;
using NetLens.Learning;

namespace NetLens.Tests;

public class CaptureFileTests
{
    [Fact]
    public void PcapNgKeepsEachPacketsProgramCommentAndPcapSkipsOtherLinkTypes()
    {
        var raw = ExamplePackets.Build("http");
        var withComments = raw.Select((p, i) => p with { Comment = i % 2 == 0 ? $"NetLens: program=app{i}; titel=; pid={i}" : null }).ToList();
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string ng = Path.Combine(dir, "a.pcapng");
            CaptureFile.WritePcapNg(ng, withComments);
            var back = CaptureFile.Read(ng);
            Assert.Equal(withComments.Select(p => p.Comment), back.Select(p => p.Comment));
            Assert.Equal(raw[3].Data, back[3].Data);
            Assert.Equal(raw[3].TimestampUtc, back[3].TimestampUtc, TimeSpan.FromMicroseconds(1));

            // The extra packet is packet 0 with its 14-byte Ethernet header cut off and tagged as
            // a raw link type.
            var mixed = raw.Append(new RawPacket(raw[0].TimestampUtc, QuickDecoder.LinkRaw, raw[0].Data[14..], raw[0].Data.Length - 14)).ToList();
            string pcap = Path.Combine(dir, "a.pcap");
            // WritePcap returns 1 here, the one raw packet it skipped.
            Assert.Equal(1, CaptureFile.WritePcap(pcap, mixed));
            var again = CaptureFile.Read(pcap);
            Assert.Equal(raw.Count, again.Count);
            Assert.All(again, p => Assert.Equal(1, p.LinkType));
            Assert.Equal(raw[^1].OriginalLength, again[^1].OriginalLength);
        }
        finally { Directory.Delete(dir, true); }
    }
}
