/*
 * Feeds decoded example captures to an Analyzer and checks its summaries: per-second counts,
 * tallies by protocol and sender, conversations and the DNS log, plus an ARP warning when an
 * address's MAC changes.
 */
using System.Net;
using NetLens.Analysis;
using NetLens.Capture;
using NetLens.Learning;

namespace NetLens.Tests;

public class AnalyzerTests
{
    private static Analyzer Analyzed(List<RawPacket> raw)
    {
        var analyzer = new Analyzer();
        foreach (var p in TestPackets.Decode(raw)) analyzer.Add(p);
        return analyzer;
    }

    [Fact]
    public void DnsExampleOverview()
    {
        var analysis = Analyzed(ExamplePackets.Build("dns"));

        // All six packets of the example fall within one second, so the per-second series has a
        // single entry.
        Assert.Equal([6L], analysis.PacketsPerSecond);
        Assert.Equal(6, analysis.ByProtocol["DNS"].Packets);
        Assert.Equal(3, analysis.BySender[IPAddress.Parse("192.168.1.20")].Packets);
        Assert.Equal(3, analysis.Conversations.Count);
        Assert.Equal(["skolsidan.example", "www.youtube.com", "felstavad-adress.se"], analysis.DnsLog.Select(l => l.Name));
        Assert.Equal("203.0.113.11", analysis.DnsLog[0].Answer);
        Assert.InRange(analysis.DnsLog[0].ResponseMs!.Value, 14, 15);
        Assert.Equal(("Namnet finns inte", true), (analysis.DnsLog[2].Answer, analysis.DnsLog[2].Failed));
    }

    [Fact]
    public void AddressThatChangesMacIsWarnedAbout()
    {
        var raw = ExamplePackets.Build("arp");
        // The router's ARP reply again, now from another MAC address (Ethernet source and ARP sender).
        var spoofed = (byte[])raw[1].Data.Clone();
        spoofed[11] = spoofed[27] = 0xEE;
        // The copy is stamped one second after the last packet, so it arrives after the genuine
        // reply.
        raw.Add(raw[1] with { TimestampUtc = raw[^1].TimestampUtc.AddSeconds(1), Data = spoofed });

        var analyzer = new Analyzer();
        int raised = 0;
        analyzer.WarningsChanged += () => raised++;
        foreach (var p in TestPackets.Decode(raw)) analyzer.Add(p);

        // Only the last byte of the MAC changed, from cc to ee, and the warning's filter names the
        // new MAC.
        Assert.Equal("arp och eth.addr == 04:42:1a:aa:bb:ee", analyzer.Warnings["arp-byte:192.168.1.1"].Filter);
        // WarningsChanged must fire exactly as many times as there are warnings.
        Assert.Equal(analyzer.Warnings.Count, raised);
    }
}
