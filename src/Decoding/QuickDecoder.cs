/*
 * Turns one captured frame into display fields on a PacketRecord. Decode picks a link-layer
 * decoder from LinkType; each layer checks its header length, reads fields with big-endian reads
 * and hands the rest of the span down through IPv4/IPv6 and TCP/UDP to a few application
 * protocols. All decoders write straight into the shared record, so a deeper layer overwrites the
 * Protocol, Info and Category set above it, while Source and Destination keep the MAC or IP values
 * because later calls pass null for them. Short headers end in the Error category via Truncated,
 * and any exception that still escapes is caught in Decode.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace NetLens.Decoding;

/// <summary>
/// Snabbavkodare: ren C#, ingen koppling till WPF. Felaktigt eller avkortat
/// paket får aldrig ta ner lyssnaren – alla undantag fångas i Decode().
/// </summary>
public static class QuickDecoder
{
    /// <summary>
    /// Link-type numbers that Decode switches on. The three raw values share RawIp, and LinkNull
    /// and LinkLoop share Loopback.
    /// </summary>
    public const int LinkNull = 0;
    public const int LinkEthernet = 1;
    public const int LinkRaw = 101;
    public const int LinkRawAlt = 12;
    public const int LinkRawAlt2 = 14;
    public const int LinkLoop = 108;
    public const int LinkIPv4 = 228;
    public const int LinkIPv6 = 229;

    /// <summary>
    /// Entry point for one record. It reads p.Data and p.LinkType and fills in the record's
    /// address, protocol, info, category and flag fields; it returns nothing.
    /// </summary>
    public static void Decode(PacketRecord p)
    {
        // Fields written before a failure stay on the record. The catch only replaces Protocol,
        // Info and Category.
        try
        {
            ReadOnlySpan<byte> d = p.Data;
            switch (p.LinkType)
            {
                case LinkEthernet: Ethernet(p, d); break;
                case LinkNull: case LinkLoop: Loopback(p, d); break;
                case LinkRaw: case LinkRawAlt: case LinkRawAlt2: RawIp(p, d); break;
                case LinkIPv4: IPv4(p, d); break;
                case LinkIPv6: IPv6(p, d); break;
                // Empty strings, not null, so Source and Destination are cleared for link types
                // with no decoder.
                default: Set(p, "", "", $"Länktyp {p.LinkType}", "Länktypen stöds inte ännu", PacketCategory.Other); break;
            }
        }
        catch (Exception)
        {
            // Keeps the protocol name reached by the deepest layer before the failure, for example
            // "TCP", and uses "?" only when none was set.
            p.Protocol = string.IsNullOrEmpty(p.Protocol) ? "?" : p.Protocol;
            p.Info = "Felaktigt eller avkortat paket";
            p.Category = PacketCategory.Error;
        }
    }

    // ---------------------------------------------------------- lager 2 ---

    private static void Ethernet(PacketRecord p, ReadOnlySpan<byte> d)
    {
        // 14 bytes are two 6-byte MAC addresses plus the 2-byte type field. The broadcast and
        // multicast checks below index dst directly and rely on this guard.
        if (d.Length < 14) { Truncated(p, "Ethernet"); return; }
        ReadOnlySpan<byte> dst = d.Slice(0, 6), src = d.Slice(6, 6);
        p.Source = Mac(src);
        // Destination gets a readable label for all-ones broadcast, but DstMac always keeps the
        // raw address. The label is tested again at the end of this method.
        p.Destination = IsBroadcastMac(dst) ? "Alla (broadcast)" : Mac(dst);
        p.SrcMac = p.Source;
        p.DstMac = Mac(dst);
        p.Protocols |= ProtoFlags.Eth;
        if (IsBroadcastMac(dst)) p.Protocols |= ProtoFlags.Broadcast;
        else if ((dst[0] & 0x01) != 0) p.Protocols |= ProtoFlags.Multicast;
        int off = 12;
        ushort type = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(off)); off += 2;
        // Steps over stacked 802.1Q (0x8100) and 802.1ad (0x88A8) tags. Each tag is 4 bytes, and
        // the real type sits 2 bytes into it. Example with one tag: type 0x8100 read at 12, the
        // next type is read at 16, and off becomes 18.
        while ((type == 0x8100 || type == 0x88A8) && d.Length >= off + 4)
        {
            type = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(off + 2)); off += 4;
            p.Protocols |= ProtoFlags.Vlan;
        }
        var payload = d.Slice(off);
        switch (type)
        {
            case 0x0800: IPv4(p, payload); break;
            case 0x86DD: IPv6(p, payload); break;
            case 0x0806: Arp(p, payload); break;
            case 0x888E: p.Protocols |= ProtoFlags.Eapol; Set(p, null, null, "EAPOL", "Wi-Fi-inloggning (WPA-nycklar)", PacketCategory.Other); break;
            case 0x88CC: p.Protocols |= ProtoFlags.Lldp; Set(p, null, null, "LLDP", "Enhet annonserar sig (switch eller router)", PacketCategory.Broadcast); break;
            case 0x893A: Set(p, null, null, "IEEE 1905", "Mesh-nätverk (EasyMesh)", PacketCategory.Broadcast); break;
            default:
                // Values below 0x0600 in this field are an 802.3 frame length rather than a type,
                // so they are shown as a length.
                if (type < 0x0600)
                    Set(p, null, null, $"LLC", $"IEEE 802.3, längd {type}", PacketCategory.Other);
                else
                    Set(p, null, null, $"0x{type:X4}", $"Ethernet-typ 0x{type:X4}", PacketCategory.Other);
                break;
        }
        // Frames left in Other but sent to broadcast are moved to Broadcast. IP and ARP frames set
        // their own category and are left as they are.
        if (p.Category == PacketCategory.Other && p.Destination.StartsWith("Alla"))
            p.Category = PacketCategory.Broadcast;
    }

    /// <summary>
    /// The 4-byte header holds an address family in the capturing host's byte order.
    /// </summary>
    private static void Loopback(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 4) { Truncated(p, "Loopback"); return; }
        uint af = BinaryPrimitives.ReadUInt32LittleEndian(d);
        // A little-endian read above 65535 means the value was stored big-endian. Example: bytes
        // 00 00 00 02 read as 0x02000000, so they are read again as 2.
        if (af > 65535) af = BinaryPrimitives.ReadUInt32BigEndian(d);
        var rest = d.Slice(4);
        if (af == 2) { IPv4(p, rest); return; }
        // The three family values treated as IPv6 here. Any other value falls through to the
        // generic Loopback label.
        if (af == 24 || af == 28 || af == 30) { IPv6(p, rest); return; }
        Set(p, "", "", "Loopback", $"Adressfamilj {af}", PacketCategory.Other);
    }

    private static void RawIp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 1) { Truncated(p, "IP"); return; }
        // The IP version is the high nibble of the first byte. Anything other than 6 is decoded as
        // IPv4 and is then checked by its own length tests.
        if ((d[0] >> 4) == 6) IPv6(p, d); else IPv4(p, d);
    }

    /// <summary>
    /// Protocol, Category and the Arp flag are set before the length check, so even a short ARP
    /// packet is listed as ARP.
    /// </summary>
    private static void Arp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        p.Protocol = "ARP";
        p.Category = PacketCategory.Arp;
        p.Protocols |= ProtoFlags.Arp;
        // 28 bytes cover the fixed fields for Ethernet/IPv4 ARP: an 8-byte header, sender MAC at
        // 8, sender IP at 14, target MAC at 18 and target IP at 24.
        if (d.Length < 28) { p.Info = "Avkortat ARP-paket"; return; }
        ushort op = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(6));
        string sender = Mac(d.Slice(8, 6));
        p.ArpSenderIp = new IPAddress(d.Slice(14, 4));
        string sIp = p.ArpSenderIp.ToString();
        string tIp = new IPAddress(d.Slice(24, 4)).ToString();
        switch (op)
        {
            case 1: // request – frågar efter någon
                if (sIp == tIp)
                    p.Info = $"{sIp} meddelar sin adress (gratuitous ARP)";
                else if (sIp == "0.0.0.0")
                    p.Info = $"Är {tIp} upptagen? (adresskontroll)";
                else
                    p.Info = $"Vem har {tIp}? Svara {sIp}";
                break;
            case 2:
                p.Info = $"{sIp} finns på {sender}";
                break;
            default:
                p.Info = $"ARP-operation {op}";
                break;
        }
    }

    // ---------------------------------------------------------- lager 3 ---

    private static void IPv4(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 20) { Truncated(p, "IPv4"); return; }
        // The header length is the low nibble in 32-bit words. Example: first byte 0x45 gives 5 ×
        // 4 = 20 bytes.
        int ihl = (d[0] & 0x0F) * 4;
        if (ihl < 20 || d.Length < ihl) { Truncated(p, "IPv4"); return; }
        int total = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(2));
        ushort ff = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(6));
        byte proto = d[9];
        var src = new IPAddress(d.Slice(12, 4));
        var dst = new IPAddress(d.Slice(16, 4));
        p.Source = src.ToString(); p.Destination = dst.ToString();
        p.SrcIp = src; p.DstIp = dst;
        p.Ttl = d[8];
        p.Protocols |= ProtoFlags.IPv4;
        // Multicast is judged by the first destination octet in 224–239. Otherwise a last octet of
        // 255 sets Broadcast.
        if (d[16] >= 224 && d[16] <= 239) p.Protocols |= ProtoFlags.Multicast;
        else if (d[19] == 255) p.Protocols |= ProtoFlags.Broadcast;
        // Uses the header's total length only when it lies between the header size and the
        // captured length. Otherwise the capture end is used, so trailing Ethernet padding is
        // dropped and a bad length cannot overrun.
        int end = total >= ihl && total <= d.Length ? total : d.Length;
        var payload = d.Slice(ihl, end - ihl);
        // The offset field counts 8-byte units in its low 13 bits. Example: ff = 0x00B9 gives 185
        // × 8 = 1480. Only later fragments stop here; a first fragment has offset 0 and goes on to
        // Transport.
        int fragOff = (ff & 0x1FFF) * 8;
        if (fragOff > 0)
        {
            Set(p, null, null, "IPv4", $"Fragment (position {fragOff}) av protokoll {proto}", PacketCategory.Other);
            return;
        }
        // The broadcast hint passed on is used only by the generic UDP label.
        Transport(p, proto, payload, false, IsBroadcastOrMulticast(dst));
    }

    private static void IPv6(PacketRecord p, ReadOnlySpan<byte> d)
    {
        // 40 bytes is the fixed IPv6 header; the payload length at offset 4 excludes it.
        if (d.Length < 40) { Truncated(p, "IPv6"); return; }
        int payLen = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(4));
        byte next = d[6];
        var src = new IPAddress(d.Slice(8, 16));
        var dst = new IPAddress(d.Slice(24, 16));
        p.Source = src.ToString(); p.Destination = dst.ToString();
        p.SrcIp = src; p.DstIp = dst;
        p.Ttl = d[7];
        p.Protocols |= ProtoFlags.IPv6;
        if (dst.IsIPv6Multicast) p.Protocols |= ProtoFlags.Multicast;
        // Clamped to the captured bytes, so a payload length larger than the capture only shortens
        // the slice.
        int end = Math.Min(d.Length, 40 + payLen);
        var payload = d.Slice(40, end - 40);
        int guard = 0;
        // Skips the Hop-by-Hop (0), Routing (43) and Destination Options (60) extension headers,
        // at most 8 in a row. Each header's length is (byte 1 + 1) × 8. Example: byte 1 = 0 skips
        // 8 bytes, and byte 0 names the next header.
        while ((next == 0 || next == 43 || next == 60) && guard++ < 8 && payload.Length >= 8)
        {
            int len = (payload[1] + 1) * 8;
            if (payload.Length < len) break;
            next = payload[0];
            payload = payload.Slice(len);
        }
        // Next header 44 is the Fragment header; fragmented IPv6 packets are labelled without
        // looking at the transport layer.
        if (next == 44) { Set(p, null, null, "IPv6", "Fragment", PacketCategory.Other); return; }
        Transport(p, next, payload, true, dst.IsIPv6Multicast);
    }

    /// <summary>
    /// Dispatches on the IP protocol number: 6 TCP, 17 UDP, 1 ICMP, 58 ICMPv6, 2 IGMP, 50 ESP, 47
    /// GRE. isV6 only picks the fallback label.
    /// </summary>
    private static void Transport(PacketRecord p, byte proto, ReadOnlySpan<byte> d, bool isV6, bool broadcast)
    {
        switch (proto)
        {
            case 6: Tcp(p, d); break;
            case 17: Udp(p, d, broadcast); break;
            case 1: Icmp(p, d); break;
            case 58: Icmp6(p, d); break;
            case 2: p.Protocols |= ProtoFlags.Igmp; Set(p, null, null, "IGMP", "Anmälan till multicastgrupp", PacketCategory.Broadcast); break;
            case 50: Set(p, null, null, "ESP", "Krypterad VPN-trafik (IPsec)", PacketCategory.Other); break;
            case 47: Set(p, null, null, "GRE", "Tunnel (GRE)", PacketCategory.Other); break;
            default: Set(p, null, null, isV6 ? "IPv6" : "IPv4", $"Protokoll {proto}", PacketCategory.Other); break;
        }
    }

    private static void Tcp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 20) { Truncated(p, "TCP"); return; }
        int sport = BinaryPrimitives.ReadUInt16BigEndian(d);
        int dport = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(2));
        // The data offset is the high nibble of byte 12 in 32-bit words. Example: 0x50 gives 20
        // bytes, so there are no options.
        int dataOff = (d[12] >> 4) * 4;
        byte flags = d[13];
        // Ports and flags are stored before the offset check, so a packet with a bad offset still
        // records them.
        p.SrcPort = sport; p.DstPort = dport; p.TcpFlags = flags;
        p.Protocols |= ProtoFlags.Tcp;
        if (dataOff < 20 || d.Length < dataOff) { Truncated(p, "TCP"); return; }
        var payload = d.Slice(dataOff);
        p.TcpSeq = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(4));
        p.TcpPayloadLen = payload.Length;
        // Runs on every TCP packet with data, before and independently of the labelling below. It
        // only sets p.Cleartext.
        if (payload.Length > 0) DetectCleartext(p, sport, dport, payload);
        var parts = new List<string>(4);
        // Flag bits in byte 13: 0x02 SYN, 0x10 ACK, 0x08 PSH, 0x01 FIN, 0x04 RST, 0x20 URG. The
        // summary lists them in this order.
        if ((flags & 0x02) != 0) parts.Add("SYN"); if ((flags & 0x10) != 0) parts.Add("ACK");
        if ((flags & 0x08) != 0) parts.Add("PSH"); if ((flags & 0x01) != 0) parts.Add("FIN");
        if ((flags & 0x04) != 0) parts.Add("RST"); if ((flags & 0x20) != 0) parts.Add("URG");
        string summary = $"{sport} → {dport} [{string.Join(", ", parts)}] längd {payload.Length}";
        // RST wins over every other flag and is shown as an error.
        if ((flags & 0x04) != 0) { Set(p, null, null, "TCP", summary + " – anslutningen avbröts", PacketCategory.Error); return; }
        // SYN, or FIN with no data, counts as connection setup or teardown. A FIN that carries
        // data falls through to payload detection.
        if ((flags & 0x02) != 0 || ((flags & 0x01) != 0 && payload.Length == 0))
        {
            // SYN with ACK is the server's reply, SYN alone a new connection, and otherwise the
            // bare FIN closes the connection.
            string what = (flags & 0x02) != 0 ? ((flags & 0x10) != 0 ? "svar på uppkoppling" : "ny uppkoppling") : "stänger anslutningen";
            Set(p, null, null, "TCP", summary + " – " + what, PacketCategory.TcpHandshake);
            return;
        }
        if (payload.Length > 0)
        {
            // TLS is tried before HTTP, then DNS. The first match returns, so a port is only
            // consulted when none of them matches.
            if (Tls(p, payload)) return;
            if (Http(p, payload)) return;
            // DNS over TCP starts with a 2-byte message length, which is skipped before parsing.
            if (sport == 53 || dport == 53) { Dns(p, payload.Length > 2 ? payload.Slice(2) : payload, "DNS"); return; }
        }
        // A service name from the port table is used only when the segment carries data; pure ACKs
        // stay "TCP".
        string guess = PortName(sport, dport, true);
        Set(p, null, null, payload.Length > 0 && guess != null ? guess : "TCP", summary, PacketCategory.Tcp);
    }

    private static void Udp(PacketRecord p, ReadOnlySpan<byte> d, bool broadcast)
    {
        if (d.Length < 8) { Truncated(p, "UDP"); return; }
        int sport = BinaryPrimitives.ReadUInt16BigEndian(d);
        int dport = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(2));
        int len = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(4));
        // The UDP length includes its 8-byte header. It is raised to at least 8 and clamped to the
        // captured bytes. Example: length 100 with 60 bytes captured gives a 52-byte payload;
        // length 5 gives an empty one.
        var payload = d.Slice(8, Math.Min(d.Length, Math.Max(8, len)) - 8);
        p.SrcPort = sport; p.DstPort = dport;
        p.Protocols |= ProtoFlags.Udp;
        // Matches a port in either direction. The checks below run in order and the first hit
        // returns, so port 53 wins over any later port.
        bool Port(int x) => sport == x || dport == x;
        if (Port(53)) { Dns(p, payload, "DNS"); return; }
        // mDNS and LLMNR keep the DNS decoding but are moved to Broadcast after Dns has set its
        // own category.
        if (Port(5353)) { Dns(p, payload, "mDNS"); p.Category = PacketCategory.Broadcast; return; }
        if (Port(5355)) { Dns(p, payload, "LLMNR"); p.Category = PacketCategory.Broadcast; return; }
        if (Port(67) || Port(68)) { Dhcp(p, payload); return; }
        if (Port(546) || Port(547)) { p.Protocols |= ProtoFlags.Dhcp6; Set(p, null, null, "DHCPv6", "Adresstilldelning för IPv6", PacketCategory.Broadcast); return; }
        if (Port(123)) { p.Protocols |= ProtoFlags.Ntp; Set(p, null, null, "NTP", "Tidssynkronisering", PacketCategory.Udp); return; }
        if (Port(1900)) { Ssdp(p, payload); return; }
        if (Port(137)) { p.Protocols |= ProtoFlags.NetBios; Set(p, null, null, "NetBIOS", "Namnuppslag i Windows-nät", PacketCategory.Broadcast); return; }
        if (Port(138)) { p.Protocols |= ProtoFlags.NetBios; Set(p, null, null, "NetBIOS", "Datagram i Windows-nät", PacketCategory.Broadcast); return; }
        if (Port(3702)) { Set(p, null, null, "WS-Discovery", "Söker skrivare och enheter", PacketCategory.Broadcast); return; }
        // UDP 443 är i praktiken nästan alltid QUIC: krypterad webbtrafik (HTTP/3)
        if (Port(443)) p.Protocols |= ProtoFlags.Quic;
        // The high bit of the first byte marks a QUIC long header. Both branches label port 443 as
        // QUIC and differ only in the info text.
        if (Port(443) && payload.Length > 0 && (payload[0] & 0x80) != 0) { Set(p, null, null, "QUIC", $"{sport} → {dport} krypterad webbtrafik (HTTP/3)", PacketCategory.Tls); return; }
        if (Port(443)) { Set(p, null, null, "QUIC", $"{sport} → {dport} längd {payload.Length}", PacketCategory.Tls); return; }
        if (Port(3478) || Port(19302)) { p.Protocols |= ProtoFlags.Stun; Set(p, null, null, "STUN", "Videosamtal eller spel tar reda på sin adress", PacketCategory.Udp); return; }
        if (Port(51820)) { p.Protocols |= ProtoFlags.WireGuard; Set(p, null, null, "WireGuard", "VPN-trafik", PacketCategory.Udp); return; }
        Set(p, null, null, "UDP", $"{sport} → {dport} längd {payload.Length}", broadcast ? PacketCategory.Broadcast : PacketCategory.Udp);
    }

    /// <summary>
    /// Only type and code are read; 4 bytes cover them plus the checksum.
    /// </summary>
    private static void Icmp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 4) { Truncated(p, "ICMP"); return; }
        byte type = d[0], code = d[1];
        // Type 3 (destination unreachable) is split further by its code. Other types ignore the
        // code except in the fallback text.
        string info = type switch
        {
            8 => "Ping – förfrågan",
            0 => "Ping – svar",
            3 => code switch
            {
                3 => "Porten är stängd (kan inte nås)",
                1 => "Värden kan inte nås",
                0 => "Nätet kan inte nås",
                4 => "Paketet är för stort (MTU)",
                _ => $"Kan inte nås (kod {code})",
            },
            11 => "TTL överskriden (traceroute eller loop)",
            5 => "Omdirigering",
            _ => $"Typ {type}, kod {code}",
        };
        p.Protocols |= ProtoFlags.Icmp;
        Set(p, null, null, "ICMP", info, PacketCategory.Icmp);
    }

    /// <summary>
    /// Neighbour solicitation (135) and advertisement (136) carry the target address at offset 8,
    /// shown when at least 24 bytes are present.
    /// </summary>
    private static void Icmp6(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 4) { Truncated(p, "ICMPv6"); return; }
        byte type = d[0];
        string info = type switch
        {
            128 => "Ping – förfrågan",
            129 => "Ping – svar",
            133 => "Söker router",
            134 => "Routern annonserar sig",
            135 => d.Length >= 24 ? $"Vem har {new IPAddress(d.Slice(8, 16))}?" : "Grannfråga",
            136 => d.Length >= 24 ? $"{new IPAddress(d.Slice(8, 16))} finns här" : "Grannsvar",
            143 => "Anmälan till multicastgrupp",
            1 => "Kan inte nås",
            2 => "Paketet är för stort (MTU)",
            3 => "Tidsgräns överskriden",
            _ => $"Typ {type}",
        };
        p.Protocols |= ProtoFlags.Icmp6;
        // Router and neighbour discovery (133–137) and listener reports (143) are grouped with
        // Broadcast; other ICMPv6 types are Icmp.
        Set(p, null, null, "ICMPv6", info, type >= 133 && type <= 137 || type == 143 ? PacketCategory.Broadcast : PacketCategory.Icmp);
    }

    // ----------------------------------------------------- program (5-7) ---

    private static void Dns(PacketRecord p, ReadOnlySpan<byte> d, string name)
    {
        p.Protocol = name;
        p.Category = PacketCategory.Dns;
        p.Protocols |= ProtoFlags.Dns | (name == "mDNS" ? ProtoFlags.Mdns : name == "LLMNR" ? ProtoFlags.Llmnr : ProtoFlags.None);
        // The 12-byte header holds the ID, flags and four 16-bit section counts.
        if (d.Length < 12) { p.Info = "Avkortat DNS-paket"; return; }
        ushort flags = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(2));
        int qd = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(4));
        int an = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(6));
        // The top bit of the flags is the response bit; the low 4 bits are the response code,
        // where 3 means the name does not exist.
        bool response = (flags & 0x8000) != 0;
        int rcode = flags & 0x0F;
        p.DnsId = BinaryPrimitives.ReadUInt16BigEndian(d);
        p.DnsIsResponse = response;
        p.DnsRcode = rcode;
        string qname = "", qtype = "";
        int pos = 12;
        if (qd > 0)
        {
            qname = ReadName(d, ref pos);
            if (d.Length >= pos + 2) qtype = TypeName(BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos)));
            // Skips the 2-byte type and the 2-byte class after the name. The loop then steps over
            // any further questions so that pos reaches the answers.
            pos += 4;
            for (int i = 1; i < qd && pos < d.Length; i++, pos += 4) ReadName(d, ref pos); // frågor efter nr 2 är sällsynta, men hoppa över rätt
        }
        // Counts answer, authority and additional records together, because addresses are
        // collected from all three sections.
        int total = an + BinaryPrimitives.ReadUInt16BigEndian(d.Slice(8)) + BinaryPrimitives.ReadUInt16BigEndian(d.Slice(10));
        if (response && total > 0)
            p.DnsAnswers = ReadAddresses(d, pos, total, name == "DNS" ? qname : null);
        // "<rot>" is ReadName's result for the empty root name and is not stored as a looked-up
        // name.
        if (qname.Length > 0 && qname != "<rot>") p.DnsName = qname;
        if (qtype.Length > 0) p.DnsQType = qtype;
        string what = (qtype + " " + qname).Trim();
        if (!response) { p.Info = what.Length > 0 ? "Fråga " + what : "Fråga"; return; }
        if (rcode == 3) { p.Info = "Svar " + what + " – namnet finns inte"; return; }
        if (rcode != 0) { p.Info = $"Svar {what} – fel (kod {rcode})"; return; }
        p.Info = an == 1 ? "Svar " + what + " (1 svar)" : $"Svar {what} ({an} svar)";
    }

    /// <summary>
    /// Walks up to 40 resource records from pos. Each record is a name, then type (2), class (2),
    /// TTL (4) and data length (2), which is the 10 bytes checked before reading. Returns null when
    /// no usable address was found.
    /// </summary>
    private static List<(string, IPAddress)>? ReadAddresses(ReadOnlySpan<byte> d, int pos, int count, string? question)
    {
        List<(string, IPAddress)>? list = null;
        for (int i = 0; i < Math.Min(count, 40) && pos < d.Length; i++)
        {
            string ans = ReadName(d, ref pos);
            if (pos + 10 > d.Length) break;
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos));
            int rdlen = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos + 8));
            int rd = pos + 10;
            if (rd + rdlen > d.Length) break;
            // Keeps only A records with 4 data bytes and AAAA records with 16. Others are skipped
            // by their data length.
            if ((type == 1 && rdlen == 4) || (type == 28 && rdlen == 16))
                (list ??= new()).Add(((question is { Length: > 0 }) ? question : ans, new IPAddress(d.Slice(rd, rdlen))));
            pos = rd + rdlen;
        }
        return list;
    }

    /// <summary>
    /// Reads a possibly compressed domain name starting at off and moves off past it in the
    /// message. Example: 03 'w' 'w' 'w' 00 gives "www" and advances off by 5.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> d, ref int off)
    {
        var sb = new StringBuilder();
        int pos = off, jumps = 0;
        bool jumped = false;
        while (pos < d.Length)
        {
            int len = d[pos];
            if (len == 0) { pos++; break; }
            // Two top bits set mark a pointer: the remaining 14 bits are an offset from the start
            // of the message.
            if ((len & 0xC0) == 0xC0)
            {
                if (pos + 1 >= d.Length) break;
                if (++jumps > 10) break; // skydd mot loopar
                int to = ((len & 0x3F) << 8) | d[pos + 1];
                // Only the first pointer moves off, to just after its 2 bytes; the labels read
                // after the jump belong elsewhere in the message.
                if (!jumped) off = pos + 2;
                jumped = true;
                pos = to; continue;
            }
            pos++;
            if (pos + len > d.Length) break;
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.UTF8.GetString(d.Slice(pos, len)));
            pos += len;
            // Stops once the name exceeds 255 characters, limiting names built from hostile label
            // chains.
            if (sb.Length > 255) break;
        }
        // Without a jump, off goes to just past the terminating zero or to where reading stopped.
        if (!jumped) off = pos;
        return sb.Length > 0 ? sb.ToString() : "<rot>";
    }

    /// <summary>
    /// Maps DNS record type numbers to their standard mnemonics and falls back to the number.
    /// </summary>
    private static string TypeName(ushort t) => t switch
    {
        1 => "A", 2 => "NS", 5 => "CNAME", 6 => "SOA", 12 => "PTR", 15 => "MX",
        16 => "TXT", 28 => "AAAA", 33 => "SRV", 65 => "HTTPS", 255 => "ANY",
        _ => $"typ {t}",
    };

    /// <summary>
    /// Category is Broadcast for every DHCP message, whatever its direction.
    /// </summary>
    private static void Dhcp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        p.Protocol = "DHCP";
        p.Category = PacketCategory.Broadcast;
        p.Protocols |= ProtoFlags.Dhcp;
        // 240 bytes are the fixed BOOTP header (236) plus the 4-byte magic cookie; options start
        // there. Shorter packets only get a generic label.
        if (d.Length < 240) { p.Info = "Adresstilldelning"; return; }
        // yiaddr, the address the server offers or assigns, is at offset 16; the client hardware
        // address starts at 28.
        string yiaddr = new IPAddress(d.Slice(16, 4)).ToString();
        p.DhcpClientMac = Mac(d.Slice(28, 6));
        string? host = null;
        int msgType = 0;
        int pos = 240;
        // Options are code, length and value triples; 0 is a one-byte pad and 255 ends the list.
        // Parsing stops at the first option that would run past the data.
        while (pos < d.Length)
        {
            byte code = d[pos];
            if (code == 255) break;
            if (code == 0) { pos++; continue; }
            if (pos + 1 >= d.Length) break;
            int len = d[pos + 1];
            if (pos + 2 + len > d.Length) break;
            var value = d.Slice(pos + 2, len);
            // Option 53 is the message type, 12 the client host name, 60 the vendor class
            // identifier.
            if (code == 53 && len >= 1) msgType = value[0];
            else if (code == 12) host = Encoding.ASCII.GetString(value).TrimEnd('\0');
            else if (code == 60) p.DhcpVendorClass = Encoding.ASCII.GetString(value).TrimEnd('\0');
            pos += 2 + len;
        }
        string action = msgType switch
        {
            1 => "Discover – söker en DHCP-server",
            2 => $"Offer – erbjuder {yiaddr}",
            3 => "Request – ber om adress",
            5 => $"ACK – {yiaddr} tilldelad",
            6 => "NAK – adressen nekades",
            7 => "Release – lämnar tillbaka adressen",
            8 => "Inform",
            _ => "Adresstilldelning",
        };
        p.Info = host != null && host.Length > 0 ? $"{action} ({host})" : action;
        if (host != null && host.Length > 0) p.DhcpHostName = host;
        // Only an ACK with a non-zero yiaddr records an assigned address.
        if (msgType == 5 && yiaddr != "0.0.0.0") p.DhcpAssignedIp = new IPAddress(d.Slice(16, 4));
    }

    private static void Ssdp(PacketRecord p, ReadOnlySpan<byte> d)
    {
        // SSDP is HTTP-like text over UDP: the request method or status line in the first line
        // tells search, announcement and reply apart.
        string first = FirstLine(d);
        string info = first.StartsWith("M-SEARCH") ? "Söker enheter (UPnP)"
                    : first.StartsWith("NOTIFY") ? "Enhet annonserar sig (UPnP)"
                    : first.StartsWith("HTTP/") ? "Enhet svarar (UPnP)" : "UPnP";
        p.Protocols |= ProtoFlags.Ssdp;
        p.SsdpServer = HeaderValue(d, "server");
        Set(p, null, null, "SSDP", info, PacketCategory.Broadcast);
    }

    /// <summary>
    /// Matches only when the segment starts with a known method or an HTTP/1.x status line. Data
    /// that continues a message in a later segment is not recognised.
    /// </summary>
    private static bool Http(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 8) return false;
        string[] methods = { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH ", "HTTP/1." };
        // At most 8 bytes are compared, which is enough for the longest prefix, "OPTIONS ".
        string head = Encoding.ASCII.GetString(d.Slice(0, Math.Min(d.Length, 8)));
        if (!methods.Any(m => head.StartsWith(m, StringComparison.Ordinal))) return false;
        string line = FirstLine(d);
        if (line.Length > 120) line = line.Substring(0, 120) + " …";
        p.Protocols |= ProtoFlags.Http;
        p.HttpHost = HeaderValue(d, "host");
        Set(p, null, null, "HTTP", line, PacketCategory.Http);
        return true;
    }

    /// <summary>
    /// Recognises a TLS record header: content type 20–23, major version 3 and minor version up to
    /// 4. Any segment passing this test is labelled TLS.
    /// </summary>
    private static bool Tls(PacketRecord p, ReadOnlySpan<byte> d)
    {
        if (d.Length < 5) return false;
        byte ct = d[0];
        if (ct < 20 || ct > 23 || d[1] != 3 || d[2] > 4) return false;
        string info = ct switch { 20 => "Byter till kryptering", 21 => "Varning (alert)", 23 => "Krypterad data", _ => "Handskakning" };
        if (ct == 22 && d.Length >= 6)
        {
            // Byte 5 is the handshake message type, right after the 5-byte record header.
            info = d[5] switch { 1 => "Client Hello", 2 => "Server Hello", 11 => "Certifikat", _ => "Handskakning" };
            if (d[5] == 1) // Client Hello – kolla SNI, det visar vilken sajt trots kryptering
            {
                string? sni = Sni(d);
                if (sni != null) { info += " – " + sni; p.TlsSni = sni; }
            }
        }
        p.Protocols |= ProtoFlags.Tls;
        Set(p, null, null, "TLS", info, PacketCategory.Tls);
        return true;
    }

    /// <summary>
    /// Returns the server name from a Client Hello whose record starts at d[0], or null when any
    /// length runs past the data.
    /// </summary>
    private static string? Sni(ReadOnlySpan<byte> d)
    {
        // 43 = 5-byte record header + 4-byte handshake header + 2-byte client version + 32-byte
        // random, which puts pos at the session ID length.
        int pos = 43;
        if (d.Length <= pos) return null;
        pos += 1 + d[pos]; // session id
        if (d.Length < pos + 2) return null;
        pos += 2 + BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos)); // cipher suites
        if (d.Length <= pos) return null;
        pos += 1 + d[pos]; // komprimeringsmetoder
        if (d.Length < pos + 2) return null;
        // The extensions block is bounded by its 2-byte length and by the captured data.
        int end = Math.Min(d.Length, pos + 2 + BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos)));
        pos += 2;
        while (pos + 4 <= end)
        {
            int etype = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos));
            int elen = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos + 2));
            pos += 4;
            if (pos + elen > end) return null;
            if (etype == 0 && elen >= 5) // server_name, typ 0 host_name
            {
                // Inside server_name: a 2-byte list length, a 1-byte name type and a 2-byte name
                // length, so the name starts 5 bytes into the extension.
                int nlen = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos + 3));
                if (pos + 5 + nlen <= end) return Encoding.ASCII.GetString(d.Slice(pos + 5, nlen));
                return null;
            }
            pos += elen;
        }
        return null;
    }

    /// <summary>
    /// Tries the lower port first, since the server side usually has the well-known one. Example:
    /// 51234 → 22 gives SSH.
    /// </summary>
    private static string? PortName(int a, int b, bool tcp)
    {
        return ServiceForPort(Math.Min(a, b)) ?? ServiceForPort(a) ?? ServiceForPort(b);
    }

    /// <summary>
    /// Flags logins sent without encryption by looking at the first 16 bytes in upper case.
    /// </summary>
    private static void DetectCleartext(PacketRecord p, int sport, int dport, ReadOnlySpan<byte> d)
    {
        bool Port(int x) => sport == x || dport == x;
        string head = Encoding.ASCII.GetString(d.Slice(0, Math.Min(d.Length, 16))).ToUpperInvariant();
        if (Port(21) && (head.StartsWith("USER ") || head.StartsWith("PASS "))) { p.Cleartext = "FTP"; return; }
        if (Port(110) && head.StartsWith("PASS ")) { p.Cleartext = "POP3"; return; }
        if (Port(143) && head.Contains(" LOGIN ")) { p.Cleartext = "IMAP"; return; }
        // Only client-to-server Telnet counts, since only that direction carries typed
        // credentials.
        if (Port(23) && dport == 23) { p.Cleartext = "Telnet"; return; }
        if (head.StartsWith("GET ") || head.StartsWith("POST ") || head.StartsWith("PUT "))
        {
            string? auth = HeaderValue(d, "authorization");
            // An Authorization header other than a Bearer token, for example Basic, counts as
            // cleartext HTTP.
            if (auth != null && !auth.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase)) p.Cleartext = "HTTP";
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first matching header line from the first 2048 bytes. The
    /// name is compared case-insensitively, and the blank line that ends the headers stops the
    /// search.
    /// </summary>
    private static string? HeaderValue(ReadOnlySpan<byte> d, string name)
    {
        var text = Encoding.ASCII.GetString(d.Slice(0, Math.Min(d.Length, 2048)));
        foreach (var line in text.Split('\n'))
        {
            string l = line.TrimEnd('\r');
            if (l.Length == 0) break;
            int colon = l.IndexOf(':');
            if (colon > 0 && l.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return l.Substring(colon + 1).Trim();
        }
        return null;
    }

    /// <summary>
    /// Cuts at the first CR, otherwise at the first LF, and never returns more than 200 bytes.
    /// </summary>
    private static string FirstLine(ReadOnlySpan<byte> d)
    {
        int nl = d.IndexOf((byte)'\r');
        if (nl < 0) nl = d.IndexOf((byte)'\n');
        if (nl < 0) nl = Math.Min(d.Length, 200);
        return Encoding.ASCII.GetString(d.Slice(0, Math.Min(nl, 200)));
    }

    /// <summary>
    /// Null src or dst leaves the existing Source or Destination, which keeps the addresses from
    /// the lower layers.
    /// </summary>
    private static void Set(PacketRecord p, string? src, string? dst, string proto, string info, PacketCategory cat)
    {
        if (src != null) p.Source = src;
        if (dst != null) p.Destination = dst;
        p.Protocol = proto;
        p.Info = info;
        p.Category = cat;
    }

    private static void Truncated(PacketRecord p, string proto) => Set(p, null, null, proto, "Avkortat paket", PacketCategory.Error);

    /// <summary>
    /// Formats six bytes as lowercase hex pairs separated by colons, and returns an empty string
    /// for fewer than six.
    /// </summary>
    public static string Mac(ReadOnlySpan<byte> b)
        => b.Length >= 6 ? $"{b[0]:x2}:{b[1]:x2}:{b[2]:x2}:{b[3]:x2}:{b[4]:x2}:{b[5]:x2}" : "";

    /// <summary>
    /// Indexes six bytes directly, so callers must pass at least six.
    /// </summary>
    private static bool IsBroadcastMac(ReadOnlySpan<byte> b)
        => b[0] == 0xFF && b[1] == 0xFF && b[2] == 0xFF && b[3] == 0xFF && b[4] == 0xFF && b[5] == 0xFF;

    /// <summary>
    /// Applies only to IPv4 addresses: a first octet of 224 or more, or a last octet of 255, such
    /// as 192.168.1.255. IPv6 addresses always give false here.
    /// </summary>
    private static bool IsBroadcastOrMulticast(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        return b.Length == 4 && (b[0] >= 224 || b[3] == 255);
    }

    /// <summary>
    /// Port-to-name table used by PortName; unlisted ports return null.
    /// </summary>
    internal static string? ServiceForPort(int port) => port switch
    {
        22 => "SSH", 21 => "FTP", 23 => "Telnet", 25 or 465 or 587 => "SMTP", 110 or 995 => "POP3",
        143 or 993 => "IMAP", 139 or 445 => "SMB", 3389 => "RDP", 5000 or 5001 => "Synology",
        554 => "RTSP", 1883 or 8883 => "MQTT", _ => null,
    };
}
