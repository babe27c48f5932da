using System.Globalization;
using System.Net;

namespace NetLens.Decoding;

/// <summary>One captured packet plus the display columns derived from parsing it.</summary>
public sealed class PacketRecord
{
    public required int Number { get; init; }

    /// <summary>Capture time in UTC.</summary>
    public required DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Seconds since capture start. TimeText shows it with six decimals, so 1.5 shows as 1,500000.
    /// </summary>
    public required double RelativeTime { get; init; }
    /// <summary>
    /// The capture's link-layer type. PayloadLocator reads 1 as Ethernet, 0 and 108 as a 4-byte
    /// loopback header, 12, 14, 101, 228 and 229 as IP starting at byte 0, and no other value.
    /// </summary>
    public required int LinkType { get; init; }

    /// <summary>Raw frame bytes, from which the full dissection and hex dump are derived on demand.</summary>
    public required byte[] Data { get; init; }

    /// <summary>Original wire length of the captured frame in bytes — for a sliced capture this is
    /// larger than <c>Data.Length</c>. Feeds the Length column. Never the snap-length slice.</summary>
    public required int OriginalLength { get; init; }

    /// <summary>
    /// Settable after construction, unlike the init-only capture fields above.
    /// </summary>
    public PacketCategory Category { get; set; }

    // ---- Dissection metadata: addressing and the layers-present bitset. ----

    /// <summary>Which protocol layers the packet carries — a protocol name in display
    /// terms (<c>"Ethernet"</c>, <c>"TCP"</c>, <c>"TLS"</c>, …) maps to one flag.</summary>
    public ProtoFlags Protocols { get; set; }

    /// <summary>
    /// Null unless set, since there is no initializer. It is passed to NameResolver alongside the
    /// IP.
    /// </summary>
    public string SrcMac { get; set; }
    public string DstMac { get; set; }
    public IPAddress? SrcIp { get; set; }
    public IPAddress? DstIp { get; set; }
    /// <summary>Raw TCP flags byte (FIN=0x01 SYN=0x02 RST=0x04 PSH=0x08 ACK=0x10). 0 for non-TCP packets.</summary>
    public byte TcpFlags { get; set; }

    /// <summary>The captured packet's IP TTL / Hop Limit (0 when it carries no IP, or the value
    /// is unknown).</summary>
    public byte Ttl { get; set; }
    /// <summary>
    /// Plain address text, shown whenever NameResolver is unset or returns null for this address.
    /// </summary>
    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";

    /// <summary>Ready-to-show source/destination text, resolved through <see cref="NameResolver"/>
    /// when one is set and it yields a name, else the plain address text.</summary>
    public string SourceDisplay => NameResolver?.Invoke(SrcIp, SrcMac) ?? Source;
    /// <summary>
    /// Only a null from the resolver falls back to the address text; an empty string is shown as it
    /// is.
    /// </summary>
    public string DestinationDisplay => NameResolver?.Invoke(DstIp, DstMac) ?? Destination;

    /// <summary>Seam set by the UI shell while its live name cache lifetime owns the resolver.
    /// Null means plain headless/report text.</summary>
    public static Func<IPAddress?, string?, string?>? NameResolver { get; set; }

    /// <summary>Host program for the frame. Null until the host-context layer resolves it.</summary>
    public string ProcessName { get; set; }
    /// <summary>Host process window title. Null until the host-context layer resolves it.</summary>
    public string ProcessTitle { get; set; }
    /// <summary>Host process id. 0 until the host-context layer resolves it.</summary>
    public int ProcessId { get; set; }

    /// <summary>Display text for the program column, preferring the window title over the EXE.</summary>
    public string ProgramDisplay => ProcessTitle ?? ProcessName ?? "";

    public string Protocol { get; set; } = "";
    public string Info { get; set; } = "";

    /// <summary>True when this frame comes from (or, for broadcast/multicast, is aimed at) this
    /// capture host.</summary>
    public bool FromThisPc { get; set; }

    // ---- Packet Details tree fields ----

    public int SrcPort { get; set; } = -1;
    /// <summary>
    /// As with SrcPort, -1 means the packet carries no port, which keeps it apart from a real port
    /// 0.
    /// </summary>
    public int DstPort { get; set; } = -1;

    /// <summary>DNS transaction id — pairs a query with its response in the Info column.</summary>
    public int DnsId { get; set; } = -1;

    /// <summary>TCP sequence number — lets a retransmission (same seq seen twice) be flagged.</summary>
    public uint TcpSeq { get; set; }

    /// <summary>TCP payload length — lets reassembly know where each request/response ends.</summary>
    public int TcpPayloadLen { get; set; }

    /// <summary>DNS: true if this packet is a response, false if it's a query.</summary>
    public bool DnsIsResponse { get; set; }

    /// <summary>DNS: the response code (RCODE) — how a resolution failed, when it did.</summary>
    public int DnsRcode { get; set; }

    /// <summary>DNS: the query type.</summary>
    public string DnsQType { get; set; }

    /// <summary>
    /// These host names have no initializer, so they stay null until a decoder fills them in.
    /// </summary>
    public string DnsName { get; set; }
    public string TlsSni { get; set; }
    public string HttpHost { get; set; }

    /// <summary>Protocols that put user data on the wire as readable text.</summary>
    public string Cleartext { get; set; }

    /// <summary>ARP: the sender's IP.</summary>
    public IPAddress? ArpSenderIp { get; set; }

    /// <summary>DHCP: the hostname the device asked for (option 12) — WHO this is.</summary>
    public string DhcpHostName { get; set; }

    /// <summary>DHCP: the client's own MAC, from the payload's chaddr (16 bytes — 6 for
    /// ethernet); empty for the rare non-hardware client identifier.</summary>
    public string DhcpClientMac { get; set; }
    /// <summary>DHCP: the address the server assigned — the ACK IS the lease proof (yiaddr); null
    /// on discovers/requests and others (yiaddr zeroes).</summary>
    public IPAddress? DhcpAssignedIp { get; set; }

    /// <summary>DHCP: the client's DECLARED fingerprint — option 60 vendor-class-identifier (the
    /// canonical "MSFT 5.0" / dhcpcd-… is what the client reveals of its PRODUCT, distinct from the
    /// hostname it chooses). Empty when absent.</summary>
    public string DhcpVendorClass { get; set; }

    /// <summary>DNS: the answer records of a response, as (name, address) pairs.</summary>
    public List<(string, IPAddress?)>? DnsAnswers { get; set; }
    public string SsdpServer { get; set; }

    /// <summary>Elapsed seconds since capture start, as shown in the Time column.</summary>
    public string TimeText => RelativeTime.ToString("0.000000", Sv);
    /// <summary>
    /// A fixed culture keeps the Time column the same on every machine; Swedish formatting uses a
    /// comma as the decimal separator.
    /// </summary>
    static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    /// <summary>Wire length of the captured frame in bytes — the Length column, taken from the
    /// capture's original-length field (so a snap-sliced capture still shows the real size).</summary>
    public int Length => OriginalLength;

    /// <summary>Whether the packet carries any of the given protocol flags.</summary>
    public bool Has(ProtoFlags f) => (Protocols & f) != 0;

    /// <summary>A captured packet as a list row: numbered, timed from <paramref name="firstTimestamp"/>, its columns decoded.</summary>
    public static PacketRecord Decode(NetLens.Capture.RawPacket raw, int number, DateTime firstTimestamp)
    {
        var record = new PacketRecord
        {
            Number = number,
            TimestampUtc = raw.TimestampUtc,
            RelativeTime = Math.Max(0, (raw.TimestampUtc - firstTimestamp).TotalSeconds),
            LinkType = raw.LinkType,
            Data = raw.Data,
            OriginalLength = raw.OriginalLength
        };
        QuickDecoder.Decode(record);
        return record;
    }
}
