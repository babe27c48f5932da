/*
 * Result objects filled by Analyzer: conversations with byte counts per direction, DNS lookups
 * completed when their response arrives, and warnings that count repeats under one key.
 */
using System.Net;

namespace NetLens.Analysis;

/// <summary>En konversation mellan två ändpunkter med trafikmängd i båda riktningarna</summary>
public sealed class Conversation
{
    public required string Protocol { get; init; }
    public required IPAddress AddressA { get; init; }
    public required int PortA { get; init; }                       // -1 = ingen port (ren ICMP)
    public required IPAddress AddressB { get; init; }
    public required int PortB { get; init; }
    public long Packets { get; set; }
    public long BytesAtoB { get; set; }
    public long BytesBtoA { get; set; }
    public DateTime First { get; set; }
    public DateTime Last { get; set; }
    public string? Program { get; set; }                           // vilka program som stod bakom
    /// <summary>
    /// Derived on each read from the two counters, so it is never stored separately.
    /// </summary>
    public long Bytes => BytesAtoB + BytesBtoA;
    public TimeSpan Duration => Last - First;
    /// <summary>
    /// Builds a filter string in the program's own filter syntax. Without a port it matches only
    /// the two addresses, and the protocol is dropped.
    /// </summary>
    public string Filter => PortA < 0
        ? $"ip.addr == {AddressA} och ip.addr == {AddressB}"
        : $"{Protocol.ToLowerInvariant()} och ip.addr == {AddressA} och ip.addr == {AddressB} och port == {PortA} och port == {PortB}";
}

public sealed class DnsLookup
{
    public required DateTime Time { get; init; }
    public required string Name { get; init; }
    public required string Type { get; init; }
    public required string Client { get; init; }
    public required string Server { get; init; }
    public required int Number { get; init; }                      // frågans paketnummer i fångsten
    /// <summary>
    /// Stays at this text if no matching response arrives or the pending query was discarded.
    /// </summary>
    public string Answer { get; set; } = "(inget svar ännu)";
    public double? ResponseMs { get; set; }
    public bool Failed { get; set; }                               // NXDOMAIN eller fel
    public string? Program { get; init; }                    // programmet(en) bakom frågan
}

public sealed class Warning
{
    public required string Key { get; init; }
    public required WarningLevel Level { get; init; }
    public required string Title { get; set; }
    public required string Text { get; set; }
    public required string Filter { get; set; }
    public DateTime First { get; set; }
    public DateTime Last { get; set; }
    /// <summary>
    /// Starts at 1 because creating the warning is its first occurrence; Analyzer.Warn increments
    /// it on each repeat.
    /// </summary>
    public int Count { get; set; } = 1;
}
