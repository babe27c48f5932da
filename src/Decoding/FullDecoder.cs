/*
 * Turns one captured packet into a tree of FieldNode rows for display: a frame node with capture
 * details, then one layer node per protocol found, where each child records the byte offset and
 * length it describes so a selection can be mapped back to the raw bytes. Decode builds the frame
 * node, picks a first decoder from the link type and lets the private Reader walk the bytes. Each
 * Reader method appends its own layer to a shared list and then calls the decoder for its payload,
 * so the list order follows the nesting order in the packet. Bounds-checked reads throw
 * TruncatedException on short data, and Decode turns that into a final error layer while keeping
 * the layers already built. FindField later maps a byte offset back to the innermost matching
 * node.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text;

namespace NetLens.Decoding;

/// <summary>
/// Lager för lager: en nod per protokoll, med varje fält på rätt plats i paketet.
/// Klickar du på ett fält markeras just den biten i rådatat och i hexvyn.
/// </summary>
public static class FullDecoder
{
    /// <summary>
    /// Builds the complete layer list for one packet. Index 0 is the frame node, and later entries
    /// come in the order the Reader appends them.
    /// </summary>
    public static List<FieldNode> Decode(PacketRecord p)
    {
        var layers = new List<FieldNode>();
        // The Reader gets this same list, so every layer it creates lands after the frame node, in
        // the order decoding reaches it.
        var r = new Reader(p.Data, layers);

        // The frame spans all saved bytes (offset 0, length p.Data.Length), while its value shows
        // the on-the-wire length. The two differ when the capture was cut short.
        var top = new FieldNode("Ram", $"nr {p.Number.ToString("N0", Sv)}, {p.OriginalLength} byte", 0, p.Data.Length,
            "Hela paketet som det fångades från nätverkskortet. Under ramen kommer protokollen i den ordning de ligger i paketet – från länklagret och uppåt.")
        { IsLayer = true };
        // Capture detail rows use offset 0 and length 0 because they describe the capture rather
        // than any byte of the packet.
        top.Add("Tid", p.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff", Sv), 0, 0,
            "När drivrutinen tog emot paketet, med mikrosekunders noggrannhet.");
        top.Add("Tid sedan första paketet", p.TimeText + " s", 0, 0, "");
        top.Add("Längd på nätet", $"{p.OriginalLength} byte", 0, 0, "");
        top.Add("Sparad längd", $"{p.Data.Length} byte", 0, 0,
            "Hur mycket av paketet som sparades. Är den kortare än längden på nätet har paketet klippts av.");
        top.Add("Länktyp", LinkName(p.LinkType), 0, 0,
            "Vilken sorts ram det är. Ethernet gäller både kabel och Wi-Fi i Windows, eftersom Wi-Fi-kortet lämnar paketen som Ethernet.");
        // The process row and the two name rows are added only when there is something to show: a
        // known process name, or a display name that differs from the plain address.
        if (p.ProcessName != null)
            top.Add("Program", $"{p.ProcessTitle ?? p.ProcessName} ({p.ProcessName}, PID {p.ProcessId})", 0, 0,
                "Programmet på den här datorn som skickade eller tog emot paketet. Kopplingen görs via Windows lista över öppna anslutningar och portar.")
                .WithFilter("program == " + Quote(p.ProcessName));
        if (p.SourceDisplay != p.Source)
            top.Add("Från", p.SourceDisplay, 0, 0,
                "Namnet på avsändaren – en enhet i nätet eller en webbplats som datorn slagit upp med DNS.")
                .WithFilter("enhet == " + Quote(p.SourceDisplay));
        if (p.DestinationDisplay != p.Destination)
            top.Add("Till", p.DestinationDisplay, 0, 0,
                "Namnet på mottagaren – en enhet i nätet eller en webbplats som datorn slagit upp med DNS.")
                .WithFilter("enhet == " + Quote(p.DestinationDisplay));
        layers.Add(top);

        try
        {
            switch (p.LinkType)
            {
                case QuickDecoder.LinkEthernet:
                    r.Ethernet(0);
                    break;
                case QuickDecoder.LinkNull:
                case QuickDecoder.LinkLoop:
                    r.Loopback(0);
                    break;
                // Raw-IP link types carry no version field of their own, so the top nibble of the
                // first byte decides. A value of 6 means IPv6, and anything else, including an
                // empty packet, is read as IPv4.
                case QuickDecoder.LinkRawAlt:
                case QuickDecoder.LinkRawAlt2:
                case QuickDecoder.LinkRaw:
                    if (r.Has(0, 1) && (r.U8(0) >> 4) == 6) r.IPv6(0, r.Length);
                    else r.IPv4(0, r.Length);
                    break;
                case QuickDecoder.LinkIPv4:
                    r.IPv4(0, r.Length);
                    break;
                case QuickDecoder.LinkIPv6:
                    r.IPv6(0, r.Length);
                    break;
                default:
                    r.Data(0, r.Length, "Länktypen kan inte avkodas ännu.");
                    break;
            }
        }
        catch (TruncatedException ex)
        {
            // Layers decoded before the failure stay in the list. This error layer runs from the
            // failing offset to the end of the saved data, and Math.Max keeps its length from
            // going negative.
            layers.Add(new FieldNode("Avkortat eller felaktigt paket", ex.Message, ex.Offset,
                Math.Max(0, p.Data.Length - ex.Offset),
                "Paketet tar slut innan fältet är komplett, eller så stämmer längdfälten inte. Det kan bero på att paketet klippts av vid fångsten.")
            { IsLayer = true, HasError = true });
        }

        // With the frame plus at most two protocol layers, every layer starts open. With more,
        // they all start closed, and the next line reopens only the last one. This also overwrites
        // any IsExpanded a decoder set on its own layer. Example: Ram, Ethernet II, IPv4, TCP is
        // four entries, so only TCP opens.
        foreach (var l in layers.Skip(1)) l.IsExpanded = layers.Count <= 3;
        if (layers.Count > 1) layers[^1].IsExpanded = true;
        return layers;
    }

    /// <summary>Det innersta protokollfält som markerade byten tillhör.</summary>
    public static FieldNode? FindField(IReadOnlyList<FieldNode> layers, int offset)
    {
        // Searches backwards from the last layer and stops at index 1, so when nested layers cover
        // the same byte, the later layer wins. The frame at index 0 spans every byte, so it is
        // asked only when no protocol layer returns a node.
        for (int i = layers.Count - 1; i >= 1; i--)
        {
            var hit = layers[i].Find(offset);
            if (hit != null) return hit;
        }
        return layers.Count > 0 ? layers[0].Find(offset) : null;
    }

    /// <summary>
    /// Labels a capture link-type number for the frame row and falls back to the bare number for
    /// codes it does not list.
    /// </summary>
    public static string LinkName(int link) => link switch
    {
        1 => "Ethernet (1)",
        0 or 108 => $"Loopback ({link})",
        12 or 14 or 101 => $"Rå IP ({link})",
        228 => "IPv4 (228)",
        229 => "IPv6 (229)",
        105 => "IEEE 802.11 (105)",
        127 => "802.11 radiotap (127)",
        _ => link.ToString()
    };

    /// <summary>
    /// Swedish culture for the frame number, the timestamp and the TTL figures, so group and
    /// decimal separators follow Swedish formatting, for example 1,5 rather than 1.5.
    /// </summary>
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    /// <summary>
    /// Carries the byte offset where decoding ran out, which Decode uses as the start of the error
    /// layer.
    /// </summary>
    private sealed class TruncatedException(string message, int offset) : Exception(message)
    {
        public int Offset { get; } = offset;
    }

    /// <summary>
    /// Wraps a value in double quotes for a filter expression. Backslashes are doubled before
    /// quotes are escaped; in the other order, the backslash added before each quote would itself
    /// be doubled. Example: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Bounds-checked reader over one packet's bytes. It keeps no cursor of its own: every method
    /// takes explicit offsets and an end, and each protocol method appends its layer to the shared
    /// list before calling the decoder for its payload.
    /// </summary>
    private sealed class Reader(byte[] data, List<FieldNode> layers)
    {
        public int Length => data.Length;

        /// <summary>
        /// True when off..off+len-1 lies inside the data. A zero length exactly at the end (off ==
        /// Length) still counts as present.
        /// </summary>
        public bool Has(int off, int len) => off >= 0 && off + len <= data.Length && len >= 0;

        /// <summary>
        /// Throws TruncatedException naming the missing byte range. Example: Need(50, 20) on 60
        /// bytes reports bytes 50–69 at offset 50. The offset is clamped to the data length, so the
        /// error layer never starts past the end.
        /// </summary>
        private void Need(int off, int len, string what)
        {
            if (!Has(off, len))
                throw new TruncatedException($"{what} saknas (byte {off}–{off + len - 1})", Math.Min(off, data.Length));
        }

        /// <summary>
        /// U16 and U32 read big-endian, which is network byte order. Loopback bypasses them because
        /// its family field needs a little-endian read first.
        /// </summary>
        public byte U8(int off) { Need(off, 1, "Fält"); return data[off]; }
        public ushort U16(int off) { Need(off, 2, "Fält"); return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(off)); }
        public uint U32(int off) { Need(off, 4, "Fält"); return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(off)); }

        /// <summary>
        /// Address strings are built from spans of fixed length, each checked by Need first: 6
        /// bytes for a MAC, 4 for IPv4 and 16 for IPv6.
        /// </summary>
        private ReadOnlySpan<byte> Span(int off, int len) { Need(off, len, "Fält"); return data.AsSpan(off, len); }

        private string Mac(int off) => QuickDecoder.Mac(Span(off, 6));
        private string Ip4(int off) => new IPAddress(Span(off, 4)).ToString();
        private string Ip6(int off) => new IPAddress(Span(off, 16)).ToString();

        /// <summary>
        /// Creates a top-level protocol node and appends it to the shared list at once, so layers
        /// appear in call order. Names in the table get a short filter keyword, and any other name
        /// gets none.
        /// </summary>
        private FieldNode Layer(string name, string value, int off, int len, string explanation)
        {
            var n = new FieldNode(name, value, off, len, explanation)
            {
                IsLayer = true,
                FilterExpr = name switch
                {
                    "Ethernet II" => "eth", "ARP" => "arp", "IPv4" => "ipv4", "IPv6" => "ipv6",
                    "ICMP" => "icmp", "ICMPv6" => "icmpv6", "TCP" => "tcp", "UDP" => "udp",
                    "DNS" => "dns", "mDNS" => "mdns", "LLMNR" => "llmnr",
                    "DHCP" => "dhcp", "TLS" => "tls", "HTTP" => "http", _ => null
                }
            };
            layers.Add(n);
            return n;
        }

        /// <summary>
        /// Hex pads to a fixed width, so Hex(0x800, 4) gives 0x0800. Bit gives the yes/no words
        /// that the TCP flag filters also embed, as in tcp.flaggor.syn == ja.
        /// </summary>
        private static string Hex(int v, int digits) => "0x" + v.ToString("X" + digits);
        private static string Bit(bool on) => on ? "ja" : "nej";

        public void Ethernet(int off)
        {
            // An untagged header is 14 bytes: destination MAC, source MAC and a 2-byte type. Each
            // VLAN tag adds 4 bytes between the source MAC and the type.
            Need(off, 14, "Ethernet-huvudet");
            // VLAN-taggar (även dubbla) före protokolltypen
            int typePos = off + 12;
            while (U16(typePos) is 0x8100 or 0x88A8 && Has(typePos, 6)) typePos += 4;
            // The tag loop only steps over a tag when Has(typePos, 6) shows that the tag and the
            // following type fit, so the U16 read at the new position cannot fail. hdr is 14 with
            // no tag and 18 with one (typePos 12 becomes 16, so 16 + 2).
            int hdr = typePos + 2 - off;
            // Broadcast is recognised from the first three destination bytes being 0xFF.
            // Otherwise, a set low bit in the first byte adds the multicast note.
            var broadcast = U8(off) == 255 && U8(off + 1) == 255 && U8(off + 2) == 255;
            var l = Layer("Ethernet II", Mac(off + 6) + " → " + (broadcast ? "Alla (broadcast)" : Mac(off)), off, hdr,
                "Länklagret: hur paketet tar sig till nästa enhet i samma nät (dator, router, switch). Adresserna är MAC-adresser, inte IP-adresser.");
            l.Add("Mål", Mac(off) + (broadcast ? " (alla)" : (U8(off) & 1) != 0 ? " (multicast)" : ""), off, 6,
                "MAC-adressen som paketet ska till. ff:ff:ff:ff:ff:ff betyder alla enheter i nätet (broadcast). Börjar den med 01: är det multicast – en grupp enheter.")
                .WithFilter("eth.dst == " + Mac(off));
            // Bit value 2 in the first source byte marks a locally administered address and
            // selects the explanation text.
            var localAdmin = (U8(off + 6) & 2) != 0;
            var src = Mac(off + 6);
            l.Add("Källa", src + (localAdmin ? " (lokal/slumpad adress)" : ""), off + 6, 6,
                    localAdmin ? "Nätverkskortet som skickade paketet. Adressen är lokalt satt – mobiler och datorer använder ofta en slumpad MAC-adress per Wi-Fi-nät för integritetens skull."
                        : "Nätverkskortet som skickade paketet. De tre första byten är tillverkarkoden (OUI).")
                .WithFilter("eth.src == " + src);
            // Walks the tags that the header loop skipped. Each tag is 2 bytes of tag type, then 2
            // bytes of control. Example: control 0xA064 gives priority 5 (the top three bits) and
            // VLAN 100 (the low 12 bits).
            for (int p = off + 12; p < typePos; p += 4)
            {
                var tag = U16(p + 2);
                var vl = l.Add("VLAN-tagg (802.1Q)", $"VLAN {tag & 0xFFF}", p, 4, "Taggen talar om vilket virtuellt nät (VLAN) paketet hör till. Används i företagsnät och ibland för IPTV eller gästnät.");
                vl.Add("Prioritet", (tag >> 13).ToString(), p + 2, 2, "0–7, där högre betyder viktigare trafik (t.ex. röst).");
                vl.Add("VLAN-id", (tag & 0xFFF).ToString(), p + 2, 2, "");
            }
            ushort type = U16(typePos);
            l.Add("Typ", Hex(type, 4) + " (" + EtherTypeName(type) + ")", typePos, 2,
                "Vilket protokoll som kommer härnäst i paketet. 0x0800 = IPv4, 0x86DD = IPv6, 0x0806 = ARP.");
            // The payload starts after the last type field, tags included. Each payload decoder
            // runs to the end of the saved data, since this header carries no length.
            int next = off + hdr;
            switch (type)
            {
                case 0x0800: IPv4(next, data.Length); break;
                case 0x86DD: IPv6(next, data.Length); break;
                case 0x0806: Arp(next); break;
                default: Data(next, data.Length, $"Innehåll för {EtherTypeName(type)} avkodas inte ännu."); break;
            }
        }

        public void Loopback(int off)
        {
            Need(off, 4, "Loopback-huvudet");
            // The 4-byte family is read little-endian first, and a value above 0xFFFF means it was
            // stored big-endian. Example: bytes 00 00 00 02 read little-endian give 0x02000000, so
            // they are reread as 2, which is IPv4.
            var family = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off));
            if (family > 0xFFFF) family = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(off));
            Layer("Loopback", family == 2 ? "IPv4" : family is 24 or 28 or 30 ? "IPv6" : $"Adressfamilj {family}", off, 4,
                    "Trafik som aldrig lämnar datorn – program som pratar med varandra via 127.0.0.1 eller ::1.")
                .Add("Adressfamilj", family.ToString(), off, 4, "2 = IPv4, 24/28/30 = IPv6.");
            if (family == 2) IPv4(off + 4, data.Length);
            else if (family is 24 or 28 or 30) IPv6(off + 4, data.Length);
            else Data(off + 4, data.Length, "Okänd adressfamilj.");
        }

        /// <summary>
        /// Values below 0x0600 are shown as an 802.3 length field rather than a protocol type.
        /// </summary>
        private static string EtherTypeName(ushort t) => t switch
        {
            0x0800 => "IPv4",
            0x86DD => "IPv6",
            0x0806 => "ARP",
            0x8100 => "VLAN",
            0x888E => "EAPOL – Wi-Fi-inloggning",
            0x88CC => "LLDP",
            0x893A => "IEEE 1905 (mesh)",
            0x8863 or 0x8864 => "PPPoE",
            _ => t < 0x0600 ? "IEEE 802.3-längd" : "okänd"
        };

        private void Arp(int off)
        {
            // ARP over Ethernet and IPv4 is a fixed 28 bytes: hardware type, protocol type, two
            // address lengths and operation, then sender MAC and IP at 8 and 14 and target MAC and
            // IP at 18 and 24. The length bytes are displayed but not used for parsing.
            Need(off, 28, "ARP-paketet");
            ushort op = U16(off + 6);
            string srcIp = Ip4(off + 14), dstIp = Ip4(off + 24);
            // The summary reads as a question for operation 1 and as an answer for any other
            // operation.
            var l = Layer("ARP", op == 1 ? "Vem har " + dstIp + "?" : srcIp + " finns på " + Mac(off + 8), off, 28,
                "Address Resolution Protocol: hur en enhet tar reda på vilken MAC-adress som hör till en IP-adress i det egna nätet. Svaren sparas i ARP-tabellen.");
            l.Add("Hårdvarutyp", U16(off) == 1 ? "Ethernet (1)" : U16(off).ToString(), off, 2, "");
            l.Add("Protokolltyp", Hex(U16(off + 2), 4) + " (IPv4)", off + 2, 2, "");
            l.Add("Hårdvaruadressens längd", U8(off + 4).ToString(), off + 4, 1, "");
            l.Add("Protokolladressens längd", U8(off + 5).ToString(), off + 5, 1, "");
            l.Add("Operation", op switch { 1 => "Förfrågan (1)", 2 => "Svar (2)", _ => op.ToString() }, off + 6, 2,
                "1 = fråga: \"vem har den här IP-adressen?\" som skickas till alla. 2 = svar: \"det är jag, här är min MAC-adress\".");
            l.Add("Avsändarens MAC", Mac(off + 8), off + 8, 6, "");
            l.Add("Avsändarens IP", srcIp, off + 14, 4, "");
            l.Add("Målets MAC", Mac(off + 18), off + 18, 6, "I en förfrågan är den 00:00:00:00:00:00 – det är ju den som efterfrågas.");
            l.Add("Målets IP", dstIp, off + 24, 4, "");
            // Bytes after the 28-byte ARP body are shown as padding up to the end of the saved
            // data.
            if (data.Length > off + 28)
                Data(off + 28, data.Length, "Utfyllnad så att ramen når minsta tillåtna längd (60 byte).", "Utfyllnad");
        }

        public void IPv4(int off, int end)
        {
            // end is the limit set by the enclosing layer. The IP total length may narrow it below
            // but never widen it.
            Need(off, 20, "IPv4-huvudet");
            // Header length is the low nibble, counted in 32-bit words: 0x45 gives 5 × 4 = 20
            // bytes. Anything under 20 cannot hold the fixed fields and is reported as an error at
            // this header.
            int hlen = (U8(off) & 0x0F) * 4;
            if (hlen < 20) throw new TruncatedException("IPv4-huvudets längd är ogiltig", off);
            Need(off, hlen, "IPv4-huvudet");
            int total = U16(off + 2);
            // pend is where this IP packet ends. The total length is used only when it covers at
            // least the header and fits before end; otherwise end is kept. Example: a 60-byte
            // Ethernet frame with IPv4 at 14 and a total of 40 gives pend 54, and the last 6 bytes
            // become padding.
            int pend = total >= hlen && off + total <= end ? off + total : end;
            byte proto = U8(off + 9);
            string src = Ip4(off + 12), dst = Ip4(off + 16);
            var l = Layer("IPv4", src + " → " + dst, off, hlen,
                "Internet Protocol version 4: adresserna som tar paketet hela vägen fram, genom routrar och över internet.");
            l.Add("Version", (U8(off) >> 4).ToString(), off, 1, "");
            l.Add("Huvudets längd", $"{hlen} byte", off, 1, "Vanligen 20 byte. Mer betyder att huvudet har tillval (options).");
            byte tos = U8(off + 1);
            l.Add("DSCP / ECN", $"DSCP {tos >> 2}, ECN {tos & 3}", off + 1, 1,
                "Prioritetsmärkning (DSCP) och signal om trängsel (ECN). Används för att ge t.ex. videosamtal förtur.");
            l.Add("Total längd", $"{total} byte", off + 2, 2, "Hela IP-paketet, huvud plus innehåll.");
            l.Add("Identifiering", Hex(U16(off + 4), 4), off + 4, 2, "Nummer som håller ihop delarna om paketet fragmenteras.");
            // Flags and fragment offset share 16 bits: 0x4000 is DF, 0x2000 is MF, and the low 13
            // bits are the offset in 8-byte units. Example: 0x20B9 has MF set and an offset of 185
            // × 8 = 1480 bytes.
            ushort frag = U16(off + 6);
            var f = l.Add("Flaggor och fragment", Hex(frag, 4), off + 6, 2, "");
            f.Add("Får inte fragmenteras (DF)", Bit((frag & 0x4000) != 0), off + 6, 2,
                "Paketet får inte delas upp på vägen. Är det för stort skickas ett ICMP-fel tillbaka i stället (används för att hitta rätt MTU).");
            f.Add("Fler fragment (MF)", Bit((frag & 0x2000) != 0), off + 6, 2, "");
            f.Add("Fragmentposition", (frag & 0x1FFF) * 8 + " byte", off + 6, 2, "");
            byte ttl = U8(off + 8);
            l.Add("TTL (livslängd)", ttl.ToString(), off + 8, 1,
                    "Minskar med 1 i varje router. Når den 0 kastas paketet. Startvärdet avslöjar ofta systemet: 64 = Linux/Android/macOS/iOS, 128 = Windows, 255 = nätutrustning.")
                .WithFilter($"ttl == {ttl}");
            l.Add("Protokoll", $"{ProtoName(proto)} ({proto})", off + 9, 1,
                "Vad som kommer efter IP-huvudet: 6 = TCP, 17 = UDP, 1 = ICMP.");
            l.Add("Kontrollsumma", Hex(U16(off + 10), 4), off + 10, 2,
                "Kontroll av själva IP-huvudet. Windows låter ofta nätverkskortet räkna ut den, så den kan se fel ut i egna utgående paket.");
            l.Add("Källa", src, off + 12, 4, "IP-adressen som skickade paketet.").WithFilter("ip.src == " + src);
            l.Add("Mål", dst, off + 16, 4, Ip4Hint(dst)).WithFilter("ip.dst == " + dst);
            if (hlen > 20) l.Add("Tillval (options)", $"{hlen - 20} byte", off + 20, hlen - 20, "");
            // Only a non-zero fragment offset stops transport decoding. A first fragment (offset
            // 0, MF set) still begins with its transport header and is decoded as far as this
            // packet holds.
            if ((frag & 0x1FFF) != 0)
            {
                Data(off + hlen, pend, "Det här är en senare del av ett fragmenterat paket. Innehållet avkodas inte.", "Fragment");
                return;
            }
            Transport(proto, off + hlen, pend, dst.EndsWith(".255") || dst.StartsWith("22") || dst.StartsWith("23"));
            // Bytes between pend and the end of the saved data belong to the frame rather than to
            // IP, so they get their own padding layer after the transport layers.
            if (pend < data.Length)
                Data(pend, data.Length, "Utfyllnad efter IP-paketet så att ramen når minsta tillåtna längd.", "Utfyllnad");
        }

        /// <summary>
        /// Picks explanation text for a destination by exact match on a few broadcast and multicast
        /// addresses, then by the 224. or 239. prefix.
        /// </summary>
        private static string Ip4Hint(string ip) => ip switch
        {
            "255.255.255.255" => "Alla enheter i det lokala nätet (broadcast).",
            "224.0.0.251" => "mDNS – enheter som letar efter eller annonserar tjänster (skrivare, AirPlay, Chromecast).",
            "239.255.255.250" => "SSDP/UPnP – enheter som letar efter eller annonserar sig (TV, router, mediaspelare).",
            "224.0.0.252" => "LLMNR – namnuppslag i det lokala nätet (Windows).",
            _ when ip.StartsWith("224.") || ip.StartsWith("239.") => "Multicastadress: en grupp mottagare.",
            _ => "IP-adressen paketet ska till."
        };

        public void IPv6(int off, int end)
        {
            // The fixed header is 40 bytes, and the payload length at offset 4 does not include
            // it. So pend = off + 40 + plen, capped at end.
            Need(off, 40, "IPv6-huvudet");
            int plen = U16(off + 4);
            byte next = U8(off + 6);
            string src = Ip6(off + 8), dst = Ip6(off + 24);
            int pend = Math.Min(end, off + 40 + plen);
            var l = Layer("IPv6", src + " → " + dst, off, 40,
                "Internet Protocol version 6: efterträdaren till IPv4 med mycket längre adresser. Adresser som börjar med fe80:: gäller bara det lokala nätet.");
            // The first 32 bits hold the version (4 bits), traffic class (8 bits) and flow label
            // (20 bits); shifts and masks split them apart.
            uint first = U32(off);
            l.Add("Version", (first >> 28).ToString(), off, 1, "");
            l.Add("Trafikklass", ((first >> 20) & 0xFF).ToString(), off, 2, "Prioritetsmärkning, som DSCP i IPv4.");
            l.Add("Flödesetikett", Hex((int)(first & 0xFFFFF), 5), off + 1, 3, "");
            l.Add("Innehållets längd", $"{plen} byte", off + 4, 2, "");
            l.Add("Nästa huvud", $"{ProtoName(next)} ({next})", off + 6, 1, "");
            l.Add("Hopgräns", U8(off + 7).ToString(), off + 7, 1, "Samma som TTL i IPv4: minskar i varje router.");
            l.Add("Källa", src, off + 8, 16, "").WithFilter("ip.src == " + src);
            l.Add("Mål", dst, off + 24, 16, dst.StartsWith("ff") ? "Multicastadress: en grupp mottagare i nätet." : "IP-adressen paketet ska till.").WithFilter("ip.dst == " + dst);

            // pos moves through the extension headers until the next-header value is no longer one
            // of the extension codes.
            int pos = off + 40;
            // Tilläggshuvuden
            for (int guard = 0; guard < 8 && next is 0 or 43 or 60 or 44 && Has(pos, 8); guard++)
            {
                // A fragment header is always 8 bytes. The others store their length in 8-byte
                // units, not counting the first 8, so a length byte of 0 means 8 bytes and 1 means
                // 16. The loop handles at most eight headers and runs only while 8 bytes are
                // present.
                int hlen = next == 44 ? 8 : (U8(pos + 1) + 1) * 8;
                // The layer reaches to the end of its extension headers, so their bytes find their rows.
                l.Length = pos + hlen - off;
                var h = l.Add("Tilläggshuvud: " + next switch { 0 => "Hop-by-hop", 43 => "Routing", 60 => "Destinationstillval", _ => "Fragment" }, $"{hlen} byte", pos, hlen, "");
                h.Add("Nästa huvud", $"{ProtoName(U8(pos))} ({U8(pos)})", pos, 1, "");
                // After a fragment header, the rest is shown only as data, whatever its fragment
                // offset.
                if (next == 44)
                {
                    Data(pos + 8, pend, "Fragment av ett större IPv6-paket. Innehållet avkodas inte.", "Fragment");
                    return;
                }
                // The first byte of each extension header names the next header, which drives the
                // next round of the loop.
                next = U8(pos);
                pos += hlen;
            }
            // Transport gets the next-header value the chain ended on and uses pend as its end.
            Transport(next, pos, pend, dst.StartsWith("ff"));
        }

        /// <summary>
        /// Names IP protocol and next-header numbers. IPv4, IPv6 and the extension-header rows all
        /// use it.
        /// </summary>
        private static string ProtoName(byte p) => p switch
        {
            1 => "ICMP", 2 => "IGMP", 6 => "TCP", 17 => "UDP", 41 => "IPv6 i IPv4", 47 => "GRE",
            50 => "ESP (IPsec)", 58 => "ICMPv6", 0 => "Hop-by-hop", 43 => "Routing", 44 => "Fragment", 60 => "Destinationstillval",
            _ => "okänt"
        };

        /// <summary>
        /// Routes to a decoder by IP protocol number, passing the payload range off..end. Unknown
        /// numbers become a data layer.
        /// </summary>
        private void Transport(byte proto, int off, int end, bool broadcast)
        {
            switch (proto)
            {
                case 6: Tcp(off, end); break;
                case 17: Udp(off, end); break;
                case 1: Icmp(off, end); break;
                case 58: Icmp6(off, end); break;
                default: Data(off, end, $"Innehållet för {ProtoName(proto)} avkodas inte ännu."); break;
            }
        }

        private void Icmp(int off, int end)
        {
            Need(off, 4, "ICMP-huvudet");
            byte type = U8(off), code = U8(off + 1);
            string name = type switch
            {
                0 => "Ping-svar (echo reply)",
                3 => "Kan inte nås",
                5 => "Omdirigering",
                8 => "Ping-förfrågan (echo request)",
                11 => "TTL överskriden",
                _ => $"Typ {type}"
            };
            // The ICMP layer spans the whole message to end, not just its 4-byte header. The
            // identifier and sequence rows need 8 bytes present. For Unreachable and Time
            // Exceeded, the bytes after the first 8 are the start of the packet that caused the
            // error.
            var l = Layer("ICMP", name, off, end - off,
                    "Internet Control Message Protocol: felmeddelanden och kontroller mellan enheter. Ping och traceroute bygger på ICMP.");
            l.Add("Typ", $"{type} – {name}", off, 1, "8 = ping-förfrågan, 0 = ping-svar, 3 = kan inte nås, 11 = TTL överskriden (det traceroute använder).");
            l.Add("Kod", code.ToString(), off + 1, 1, type == 3 ? "Orsak: 0 = nätet, 1 = värden, 3 = porten (ingen lyssnar), 4 = paketet för stort men DF satt." : "Närmare förklaring av typen.");
            l.Add("Kontrollsumma", Hex(U16(off + 2), 4), off + 2, 2, "");
            if ((type == 0 || type == 8) && Has(off, 8))
            {
                l.Add("Identifierare", U16(off + 4).ToString(), off + 4, 2, "Håller isär olika pingprogram.");
                l.Add("Sekvensnummer", U16(off + 6).ToString(), off + 6, 2, "Räknas upp för varje ping, så att svaren kan paras ihop med frågorna.");
                if (end > off + 8)
                    l.Add("Data", $"{end - off - 8} byte", off + 8, end - off - 8, "");
            }
            else if ((type == 3 || type == 11) && end > off + 8)
            {
                l.Add("Det ursprungliga paketets början", $"{end - off - 8} byte", off + 8, end - off - 8,
                    "Felmeddelandet innehåller början av paketet som orsakade felet, så att avsändaren vet vilket det var.");
            }
        }

        private void Icmp6(int off, int end)
        {
            Need(off, 4, "ICMPv6-huvudet");
            byte type = U8(off);
            string name = type switch
            {
                128 => "Ping-förfrågan", 129 => "Ping-svar",
                133 => "Söker router (Router Solicitation)", 134 => "Routerannons (Router Advertisement)",
                135 => "Grannfråga (Neighbor Solicitation)", 136 => "Grannsvar (Neighbor Advertisement)",
                143 => "Multicastanmälan (MLDv2)", 1 => "Kan inte nås", 2 => "Paketet för stort",
                3 => "Tidsgräns överskriden",
                _ => $"Typ {type}"
            };
            var l = Layer("ICMPv6", name, off, end - off,
                "ICMP för IPv6. Används även för att hitta grannar och routrar – det som ARP och DHCP gör i IPv4.");
            l.Add("Typ", $"{type} – {name}", off, 1,
                type is 135 or 136
                    ? "Grannfråga och grannsvar ersätter ARP i IPv6: \"vem har den här adressen?\" och \"det är jag\"."
                    : type is 133 or 134 ? "Routerannonser talar om vilket nätprefix som gäller, så att enheterna kan skapa egna IPv6-adresser." : "");
            l.Add("Kod", U8(off + 1).ToString(), off + 1, 1, "");
            l.Add("Kontrollsumma", Hex(U16(off + 2), 4), off + 2, 2, "");
            if ((type == 128 || type == 129) && Has(off, 8))
            {
                l.Add("Identifierare", U16(off + 4).ToString(), off + 4, 2, "");
                l.Add("Sekvensnummer", U16(off + 6).ToString(), off + 6, 2, "");
            }
            // Neighbor Solicitation and Advertisement carry the 16-byte target address right after
            // the first 8 bytes, and the row appears only when all 16 bytes are present.
            if ((type == 135 || type == 136) && Has(off + 8, 16))
                l.Add("Måladress", Ip6(off + 8), off + 8, 16, "Adressen som frågan eller svaret gäller.");
        }

        private void Tcp(int off, int end)
        {
            Need(off, 20, "TCP-huvudet");
            int sport = U16(off), dport = U16(off + 2);
            // Data offset is the top nibble of byte 12, counted in 32-bit words: 0x50 gives 20
            // bytes, and 0x80 gives 32, which is 12 bytes of options.
            int doff = (U8(off + 12) >> 4) * 4;
            if (doff < 20) throw new TruncatedException("TCP-huvudets längd är ogiltig", off + 12);
            Need(off, doff, "TCP-huvudet");
            // The low 9 bits of bytes 12–13 hold the flags. The name list is built in the order
            // SYN, ACK, PSH, FIN, RST, URG, whatever the bit order. Example: 0x012 gives SYN, ACK.
            // Bit 0x100 stays in the hex value but has no row.
            int flags = U16(off + 12) & 0x1FF;
            // payload counts the bytes after the header up to end, and it is held at zero when end
            // falls inside the header.
            int payload = Math.Max(0, end - off - doff);

            var fl = new List<string>();
            if ((flags & 2) != 0) fl.Add("SYN");
            if ((flags & 16) != 0) fl.Add("ACK");
            if ((flags & 8) != 0) fl.Add("PSH");
            if ((flags & 1) != 0) fl.Add("FIN");
            if ((flags & 4) != 0) fl.Add("RST");
            if ((flags & 32) != 0) fl.Add("URG");

            var l = Layer("TCP", $"{sport} → {dport} [{string.Join(", ", fl)}], {payload} byte data", off, doff,
                "Transmission Control Protocol: en pålitlig anslutning mellan två program. TCP numrerar all data, skickar om det som tappas och ser till att allt kommer fram i rätt ordning.");
            l.Add("Källport", PortText(sport), off, 2, "Porten hos avsändaren. Klienter använder oftast en slumpad hög port (49152–65535).")
                .WithFilter($"tcp.port == {sport}");
            l.Add("Målport", PortText(dport), off + 2, 2, "Porten hos mottagaren. Servrar lyssnar på kända portar: 443 = HTTPS, 80 = HTTP, 22 = SSH.")
                .WithFilter($"tcp.port == {dport}");
            l.Add("Sekvensnummer", U32(off + 4).ToString(), off + 4, 4, "Var i dataströmmen den här biten börjar. Startar på ett slumpat tal vid uppkopplingen.");
            l.Add("Kvittensnummer", U32(off + 8).ToString(), off + 8, 4, "Nästa byte som mottagaren väntar sig – ett kvitto på att allt före har kommit fram (gäller när ACK är satt).");
            l.Add("Huvudets längd", $"{doff} byte", off + 12, 1, "");
            var fnode = l.Add("Flaggor", Hex(flags, 3) + (fl.Count > 0 ? " (" + string.Join(", ", fl) + ")" : ""), off + 12, 2,
                "Flaggorna styr anslutningen. En uppkoppling börjar med SYN → SYN, ACK → ACK (trevägshandskakningen) och avslutas med FIN.");
            fnode.Add("SYN – ny anslutning", Bit((flags & 2) != 0), off + 13, 1, "Första paketet i en uppkoppling.")
                .WithFilter("tcp.flaggor.syn == " + Bit((flags & 2) != 0));
            fnode.Add("ACK – kvittens", Bit((flags & 16) != 0), off + 13, 1, "Kvittensnumret gäller.")
                .WithFilter("tcp.flaggor.ack == " + Bit((flags & 16) != 0));
            fnode.Add("PSH – skicka vidare direkt", Bit((flags & 8) != 0), off + 13, 1, "");
            fnode.Add("FIN – avslutar", Bit((flags & 1) != 0), off + 13, 1, "Avsändaren har inget mer att skicka.")
                .WithFilter("tcp.flaggor.fin == " + Bit((flags & 1) != 0));
            fnode.Add("RST – avbryter", Bit((flags & 4) != 0), off + 13, 1,
                    "Anslutningen bryts direkt, t.ex. för att ingen lyssnar på porten eller en brandvägg stoppar den.")
                .WithFilter("tcp.flaggor.rst == " + Bit((flags & 4) != 0));
            fnode.Add("URG – brådskande", Bit((flags & 32) != 0), off + 13, 1, "");
            l.Add("Fönster", U16(off + 14).ToString(), off + 14, 2,
                "Hur mycket data mottagaren orkar ta emot innan den måste kvittera. Med fönsterskalning (tillval) multipliceras värdet.");
            l.Add("Kontrollsumma", Hex(U16(off + 16), 4), off + 16, 2, "Kan se fel ut i egna utgående paket eftersom nätverkskortet ofta räknar ut den.");
            l.Add("Brådskande pekare", U16(off + 18).ToString(), off + 18, 2, "");
            if (doff > 20) TcpOptions(l, off + 20, off + doff);

            // The payload is tried as TLS first, then HTTP, then DNS when either port is 53. The
            // first match ends the method; otherwise it falls back to a data layer named from the
            // ports.
            int payloadStart = off + doff;
            if (payload == 0) return;
            if (TryTls(payloadStart, end)) return;
            if (TryHttp(payloadStart, end)) return;
            if (sport == 53 || dport == 53)
            {
                // DNS över TCP har extra tvåbytes längd först
                if (Has(payloadStart, 2)) { Dns(payloadStart + 2, end, "DNS", payloadStart); return; }
            }
            Data(payloadStart, end, "Data som TCP-anslutningen bär. Krypterad trafik går inte att läsa.", AppName(sport, dport));
        }

        /// <summary>
        /// Walks kind/length options in the header's option area. Kind 0 ends the list and kind 1
        /// is a single byte. Every other kind needs a length byte, and the walk stops at a length
        /// below 2 or one that runs past end, so p only moves forward and stays inside the header.
        /// </summary>
        private void TcpOptions(FieldNode parent, int off, int end)
        {
            var opts = parent.Add("Tillval (options)", $"{end - off} byte", off, end - off,
                "Extra inställningar som förhandlas vid uppkopplingen, t.ex. största segmentstorlek och fönsterskalning.");
            int p = off;
            while (p < end)
            {
                byte kind = U8(p);
                if (kind == 0) { opts.Add("Slut på tillvalen", "", p, 1, ""); break; }
                if (kind == 1) { opts.Add("NOP (utfyllnad)", "", p, 1, ""); p++; continue; }
                if (p + 1 >= end) break;
                int len = U8(p + 1);
                if (len < 2 || p + len > end) break;
                switch (kind)
                {
                    // A kind is decoded only with its expected length; anything else falls through
                    // to the generic row. The window-scale shift is capped at 14, so a shift of 7
                    // shows × 128. SACK blocks are 8 bytes each, so a length of 18 gives 2 blocks.
                    case 2 when len == 4:
                        opts.Add("Största segment (MSS)", $"{U16(p + 2)} byte", p, len, "Största mängd data per paket som avsändaren vill ta emot. 1460 är vanligt i Ethernet.");
                        break;
                    case 3 when len == 3:
                        opts.Add("Fönsterskalning", "× " + (1 << Math.Min(14, (int)U8(p + 2))), p, len, "Gör att fönstret kan bli mycket större än 65 535 byte – viktigt för snabba anslutningar.");
                        break;
                    case 4:
                        opts.Add("SACK tillåts", "", p, len, "Mottagaren kan kvittera bitar som kommit i fel ordning, så att bara det som saknas skickas om.");
                        break;
                    case 5:
                        opts.Add("SACK", $"{(len - 2) / 8} block", p, len, "Kvitto på data som kommit, trots att något före saknas.");
                        break;
                    case 8 when len == 10:
                        opts.Add("Tidsstämpel", $"{U32(p + 2)} / {U32(p + 6)}", p, len, "Används för att mäta svarstiden i anslutningen.");
                        break;
                    default:
                        opts.Add($"Tillval {kind}", $"{len} byte", p, len, "");
                        break;
                }
                p += len;
            }
        }

        private void Udp(int off, int end)
        {
            Need(off, 8, "UDP-huvudet");
            int sport = U16(off), dport = U16(off + 2);
            // Port matches either side, so a query and its reply reach the same decoder.
            bool Port(int x) => sport == x || dport == x;
            int ulen = U16(off + 4);
            // pend uses the UDP length when it covers at least the 8-byte header and fits before
            // end; otherwise end is kept. Example: a length of 8 leaves no payload, and the method
            // returns right after the header rows.
            int pend = ulen >= 8 && off + ulen <= end ? off + ulen : end;
            var l = Layer("UDP", $"{sport} → {dport}, {pend - off - 8} byte data", off, 8,
                "User Datagram Protocol: snabb överföring utan anslutning och utan omsändning. Används där fart är viktigare än att varje paket kommer fram – DNS, video, spel, röst.");
            l.Add("Källport", PortText(sport), off, 2, "").WithFilter($"udp.port == {sport}");
            l.Add("Målport", PortText(dport), off + 2, 2, "").WithFilter($"udp.port == {dport}");
            l.Add("Längd", $"{ulen} byte", off + 4, 2, "UDP-huvudet (8 byte) plus data.");
            l.Add("Kontrollsumma", Hex(U16(off + 6), 4), off + 6, 2, "");
            int start = off + 8;
            if (start >= pend) return;
            // The checks run in this order, so a datagram with 53 on one side and 5353 on the
            // other is decoded as DNS.
            if (Port(53)) { Dns(start, pend, "DNS"); return; }
            if (Port(5353)) { Dns(start, pend, "mDNS"); return; }
            if (Port(5355)) { Dns(start, pend, "LLMNR"); return; }
            if (Port(67) || Port(68)) { Dhcp(start, pend); return; }
            Data(start, pend, "Data som UDP bär.", AppName(sport, dport));
        }

        /// <summary>
        /// Shows the port number, followed by a service name when the port table knows it.
        /// </summary>
        private string PortText(int port) => KnownPort(port) is { } name ? $"{port} ({name})" : port.ToString();

        private static string? KnownPort(int port) => port switch
        {
            20 or 21 => "FTP", 22 => "SSH", 23 => "Telnet", 25 or 465 or 587 => "SMTP",
            53 => "DNS", 67 => "DHCP-server", 68 => "DHCP-klient", 80 or 8080 => "HTTP",
            110 or 995 => "POP3", 123 => "NTP", 137 or 138 or 139 => "NetBIOS",
            143 or 993 => "IMAP", 443 => "HTTPS", 445 => "SMB", 554 => "RTSP", 1900 => "SSDP",
            3389 => "RDP", 5000 or 5001 => "Synology", 5353 => "mDNS", 5355 => "LLMNR",
            51820 => "WireGuard", _ => null
        };

        /// <summary>
        /// Names a data layer from the ports, preferring the lower port, then the source, then the
        /// destination. Example: 51000 → 443 gives HTTPS. For 1234 → 5353 the lower port is
        /// unknown, so the destination gives mDNS.
        /// </summary>
        private static string AppName(int a, int b) => KnownPort(Math.Min(a, b)) ?? KnownPort(a) ?? KnownPort(b) ?? "Data";

        // ---------------- DNS ----------------

        private void Dns(int off, int end, string name, int prefixOff = -1)
        {
            // off is the start of the DNS message, and compression pointers are relative to it.
            // For DNS over TCP, prefixOff points at the 2-byte length before it, and start makes
            // the layer include that prefix.
            Need(off, 12, name + "-huvudet");
            int start = prefixOff >= 0 ? prefixOff : off;
            ushort flags = U16(off + 2);
            // The four 16-bit counts give questions, answers, authority records and additional
            // records, in that order.
            int qd = U16(off + 4), an = U16(off + 6), ns = U16(off + 8), ar = U16(off + 10);
            // QR is the top flag bit, and the result code is the low 4 bits. Example: 0x8183 is a
            // response with recursion desired and available and code 3, name does not exist.
            bool response = (flags & 0x8000) != 0;
            int rcode = flags & 0xF;

            var l = Layer(name, response ? $"Svar, {an} svar" : "Fråga", start, end - start,
                name switch
                {
                    "mDNS" => "Multicast DNS: enheter i det lokala nätet frågar efter och annonserar namn och tjänster utan någon DNS-server (Apple Bonjour, Chromecast, skrivare).",
                    "LLMNR" => "Link-Local Multicast Name Resolution: Windows frågar alla i nätet efter ett datornamn när DNS inte har svaret.",
                    _ => "Domain Name System: översätter namn som youtube.com till IP-adresser. Datorn frågar sin DNS-server (ofta routern) och får svar på några millisekunder."
                });
            if (prefixOff >= 0) l.Add("Längd (TCP)", $"{U16(prefixOff)} byte", prefixOff, 2, "Vid DNS över TCP står meddelandets längd först.");
            l.Add("Transaktions-id", Hex(U16(off), 4), off, 2, "Samma id i fråga och svar, så att datorn vet vilket svar som hör till vilken fråga.");
            var f = l.Add("Flaggor", Hex(flags, 4), off + 2, 2, "");
            f.Add("Typ", response ? "Svar" : "Fråga", off + 2, 1, "");
            f.Add("Auktoritativt svar", Bit((flags & 0x400) != 0), off + 2, 1, "Svaret kommer från den server som ansvarar för domänen, inte från en mellanlagring.");
            f.Add("Avkortat", Bit((flags & 0x200) != 0), off + 2, 1, "Svaret fick inte plats i UDP och bör hämtas igen över TCP.");
            f.Add("Rekursion önskas", Bit((flags & 0x100) != 0), off + 2, 1, "Klienten ber servern att leta upp svaret åt den.");
            f.Add("Rekursion finns", Bit((flags & 0x80) != 0), off + 3, 1, "");
            f.Add("Svarskod", rcode switch { 0 => "Inget fel (0)", 2 => "Serverfel (2)", 3 => "Namnet finns inte (3)", 5 => "Nekad (5)", _ => rcode.ToString() },
                off + 3, 1, "3 betyder att namnet inte finns. Det är vanligt för reklamspärrar och felstavade adresser.");
            l.Add("Antal frågor", qd.ToString(), off + 4, 2, "");
            l.Add("Antal svar", an.ToString(), off + 6, 2, "");
            l.Add("Antal auktoritetsposter", ns.ToString(), off + 8, 2, "");
            l.Add("Antal tilläggsposter", ar.ToString(), off + 10, 2, "");

            // The questions and the three record sections follow each other, so pos is passed on
            // by ref and the calls below must stay in this order. Each section stops after 50
            // entries or when pos reaches end, whatever the count claims.
            int pos = off + 12;
            for (int i = 0; i < Math.Min(qd, 50) && pos < end; i++)
            {
                int qStart = pos;
                var qname = DnsName(off, ref pos, end);
                // Type and class follow the name, 2 bytes each. The class top bit is masked off
                // before the IN test and is explained only for mDNS, where it asks for a unicast
                // reply.
                ushort qtype = U16(pos), qclass = U16(pos + 2);
                pos += 4;
                var q = l.Add("Fråga", qname + " (" + TypeName(qtype) + ")", qStart, pos - qStart, "");
                q.Add("Namn", qname, qStart, pos - 4 - qStart, "").WithFilter("dns.namn == " + Quote(qname));
                q.WithFilter("dns.namn == " + Quote(qname));
                q.Add("Typ", $"{TypeName(qtype)} ({qtype})", pos - 4, 2, TypeHelp(qtype));
                q.Add("Klass", (qclass & 0x7FFF) == 1 ? "IN (internet)" : qclass.ToString(), pos - 2, 2,
                    name == "mDNS" && (qclass & 0x8000) != 0 ? "Översta biten betyder att svaret gärna får skickas direkt till frågaren (unicast)." : "");
                if (i == 0) l.IsExpanded = true;
            }
            DnsRecords(l, off, ref pos, end, an, "Svar", name);
            DnsRecords(l, off, ref pos, end, ns, "Auktoritet", name);
            DnsRecords(l, off, ref pos, end, ar, "Tillägg", name);
        }

        private void DnsRecords(FieldNode l, int dns, ref int pos, int end, int count, string label, string proto)
        {
            // A resource record is a name, then type (2), class (2), TTL (4), data length (2) and
            // the data, which starts at rd. Need makes a data length that runs past the saved
            // bytes end the packet as truncated.
            for (int i = 0; i < Math.Min(count, 50) && pos < end; i++)
            {
                int start = pos;
                string name = DnsName(dns, ref pos, end);
                ushort type = U16(pos), cls = U16(pos + 2);
                uint ttl = U32(pos + 4);
                int rdlen = U16(pos + 8);
                int rd = pos + 10;
                Need(rd, rdlen, "DNS-posten");
                string data = DnsData(dns, type, rd, rdlen, end);
                // An OPT pseudo-record uses its class field for the sender's UDP payload size, so
                // it gets one summary row without children. pos still advances past its data.
                if (type == 41) // OPT – EDNS
                {
                    pos = rd + rdlen;
                    l.Add("EDNS", $"UDP-storlek {cls}", start, pos - start, "Tillägg som låter DNS-svar vara större än 512 byte.");
                    continue;
                }
                // The record row spans the name through the data. Its Name child covers only the
                // bytes read at this position, which is 2 when the name is a compression pointer.
                var rn = l.Add(label, $"{name} {TypeName(type)} {data}", start, rd + rdlen - start, "");
                rn.Add("Namn", name, start, pos - start, "");
                rn.Add("Typ", $"{TypeName(type)} ({type})", pos, 2, TypeHelp(type));
                rn.Add("Klass", (cls & 0x7FFF) == 1 ? "IN (internet)" : cls.ToString(), pos + 2, 2,
                    proto == "mDNS" && (cls & 0x8000) != 0 ? "Översta biten (cache flush) betyder att tidigare sparade svar för namnet ska ersättas." : "");
                rn.Add("TTL", TtlText(ttl), pos + 4, 4, "Hur länge svaret får sparas innan det måste frågas om.");
                rn.Add("Datalängd", $"{rdlen} byte", pos + 8, 2, "");
                rn.Add("Data", data, rd, rdlen, "");
                pos = rd + rdlen;
            }
        }

        /// <summary>
        /// Formats record data by type. A needs exactly 4 bytes and AAAA exactly 16. MX skips a
        /// 2-byte preference. SRV skips priority and weight, reads the port at offset 4 and the
        /// target name at 6. Other types, or a listed type with the wrong length, show only the
        /// byte count.
        /// </summary>
        private string DnsData(int dns, ushort type, int off, int len, int end)
        {
            switch (type)
            {
                case 1 when len == 4: return Ip4(off);
                case 28 when len == 16: return Ip6(off);
                case 5 or 12 or 2:
                {
                    int p = off;
                    return DnsName(dns, ref p, end);
                }
                case 15 when len > 2:
                {
                    int p = off + 2;
                    return $"prioritet {U16(off)}, {DnsName(dns, ref p, end)}";
                }
                case 33 when len > 6:
                {
                    int p = off + 6;
                    return DnsName(dns, ref p, end) + ":" + U16(off + 4);
                }
                // TXT data is a run of length-prefixed strings. A string whose length would run
                // past the record stops the loop, and the strings read so far are kept.
                case 16: // TXT
                {
                    var parts = new List<string>();
                    int p = off;
                    while (p < off + len)
                    {
                        int n = U8(p);
                        if (p + 1 + n > off + len) break;
                        parts.Add(Encoding.UTF8.GetString(Span(p + 1, n)));
                        p += 1 + n;
                    }
                    return string.Join(" ", parts.Select(s => "\"" + s + "\""));
                }
            }
            return $"{len} byte";
        }

        /// <summary>Läser ett namn med punktnotation; pekare används när namnet upprepas senare i paketet.</summary>
        private string DnsName(int dns, ref int pos, int end)
        {
            var sb = new StringBuilder();
            // p follows the name through any pointers, while pos is set only once: after the
            // 2-byte pointer at the first jump, or after the closing zero when there was no jump.
            // Example: 03 w w w C0 0C reads www, jumps to message offset 12 for the rest and
            // leaves pos just after C0 0C.
            int p = pos, jumps = 0;
            bool jumped = false;
            while (true)
            {
                int len = U8(p);
                if (len == 0) { p++; break; }
                // A byte with its top two bits set starts a pointer, whose 14-bit target is an
                // offset from the start of the DNS message. After more than 16 jumps, the name
                // ends with what has been read so far.
                if ((len & 0xC0) == 0xC0)
                {
                    int target = ((len & 0x3F) << 8) | U8(p + 1);
                    if (!jumped) pos = p + 2;
                    jumped = true;
                    if (++jumps > 16) break; // skydd mot loopar
                    p = dns + target;
                    continue;
                }
                p++;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(Span(p, len)));
                p += len;
                // Reading also stops once the text passes 255 characters, which bounds the work
                // spent on malformed names.
                if (sb.Length > 255) break;
            }
            if (!jumped) pos = p;
            // A name with no labels is the root and is shown as <rot>.
            return sb.Length > 0 ? sb.ToString() : "<rot>";
        }

        private static string TypeName(ushort t) => t switch
        {
            1 => "A", 2 => "NS", 5 => "CNAME", 6 => "SOA", 12 => "PTR", 15 => "MX", 16 => "TXT",
            28 => "AAAA", 33 => "SRV", 41 => "OPT", 47 => "NSEC", 64 => "SVCB", 65 => "HTTPS", 255 => "ANY",
            _ => $"typ {t}"
        };

        private static string TypeHelp(ushort t) => t switch
        {
            1 => "A: IPv4-adressen för namnet.",
            28 => "AAAA: IPv6-adressen för namnet.",
            5 => "CNAME: namnet är ett alias för ett annat namn – vanligt hos stora tjänster och CDN.",
            12 => "PTR: omvänt uppslag, från IP-adress till namn. I mDNS används det för att lista tjänster.",
            15 => "MX: vilken server som tar emot e-post för domänen.",
            16 => "TXT: fri text, t.ex. verifiering av domänen eller tjänsteinformation i mDNS.",
            33 => "SRV: var en tjänst finns – namn och port.",
            65 => "HTTPS: inställningar för att ansluta, t.ex. att HTTP/3 stöds.",
            _ => ""
        };

        /// <summary>
        /// Adds a rounded unit to a value in seconds. 90 gives 90 s (1 min) by integer division,
        /// 7200 gives 7200 s (2 h), and 129600 gives 1,5 dygn with a Swedish decimal comma.
        /// </summary>
        private static string TtlText(uint ttl)
        {
            if (ttl < 60) return $"{ttl} s";
            if (ttl < 3600) return $"{ttl} s ({ttl / 60} min)";
            if (ttl < 86400) return $"{ttl} s ({(ttl / 3600.0).ToString("0.#", Sv)} h)";
            return $"{ttl} s ({(ttl / 86400.0).ToString("0.#", Sv)} dygn)";
        }

        // ---------------- DHCP ----------------

        private void Dhcp(int off, int end)
        {
            // The fixed part is 236 bytes of BOOTP header plus the 4-byte magic cookie, so options
            // start at offset 240. The fields shown sit at fixed offsets: op at 0, transaction id
            // at 4, the four addresses from 12 to 24 and the client MAC at 28.
            Need(off, 240, "DHCP-meddelandet");
            byte op = U8(off);
            var l = Layer("DHCP", op == 1 ? "Från klient" : "Från server", off, end - off,
                "Dynamic Host Configuration Protocol: hur en enhet får sin IP-adress, router och DNS-server automatiskt när den ansluter. Förloppet är Discover → Offer → Request → ACK.");
            l.Add("Riktning", op == 1 ? "Förfrågan från klient (1)" : "Svar från server (2)", off, 1, "");
            l.Add("Transaktions-id", Hex((int)U32(off + 4), 8), off + 4, 4, "Håller ihop meddelandena i samma förlopp.");
            l.Add("Klientens nuvarande IP", Ip4(off + 12), off + 12, 4, "");
            l.Add("Tilldelad IP (din adress)", Ip4(off + 16), off + 16, 4, "Adressen som servern erbjuder eller bekräftar.");
            l.Add("Serverns IP", Ip4(off + 20), off + 20, 4, "");
            l.Add("Reläagentens IP", Ip4(off + 24), off + 24, 4, "");
            l.Add("Klientens MAC", Mac(off + 28), off + 28, 6, "");
            int opts = off + 240;
            var options = l.Add("Tillval", "", opts, end - opts,
                "Här finns det mesta av innehållet: meddelandetyp, router, DNS-servrar, hur länge adressen gäller och enhetens namn.");
            // Each option is a code, a length and a value. Code 255 ends the list, and code 0 is a
            // single pad byte. Need checks each value against the saved data rather than against
            // end.
            for (int p = opts; p < end;)
            {
                byte code = U8(p);
                if (code == 255) { options.Add("Slut", "", p, 1, ""); break; }
                if (code == 0) { p++; continue; }
                int len = U8(p + 1);
                Need(p + 2, len, "DHCP-tillvalet");
                int v = p + 2;
                string val;
                switch (code)
                {
                    // Values are decoded only for a few codes and shapes. Address options need a
                    // non-zero multiple of 4 bytes, so length 8 for option 6 lists two DNS
                    // servers. Lease, renewal and rebinding times reuse TtlText.
                    case 53 when len >= 1:
                        val = U8(v) switch { 1 => "Discover – söker server", 2 => "Offer – erbjudande", 3 => "Request – begär adress", 4 => "Decline", 5 => "ACK – bekräftad", 6 => "NAK – nekad", 7 => "Release – lämnar adressen", 8 => "Inform", _ => U8(v).ToString() };
                        break;
                    case 1 when len == 4: val = Ip4(v); break;
                    case 3 or 6 or 50 or 54 when len % 4 == 0 && len > 0:
                        val = string.Join(", ", Enumerable.Range(0, len / 4).Select(i => Ip4(v + i * 4)));
                        break;
                    case 51 or 58 or 59 when len == 4: val = TtlText(U32(v)); break;
                    case 12 or 15 or 60: val = Encoding.ASCII.GetString(Span(v, len)).TrimEnd('\0'); break;
                    default: val = $"{len} byte"; break;
                }
                var (text, help) = code switch
                {
                    53 => ("Meddelandetyp", "Vilket steg i förloppet Discover → Offer → Request → ACK det är."),
                    1 => ("Nätmask", "Vilka adresser som ingår i det lokala nätet, t.ex. 255.255.255.0 = /24."),
                    3 => ("Router (standardgateway)", "Vart trafik till internet ska skickas."),
                    6 => ("DNS-servrar", "Servrarna som enheten ska fråga om namn."),
                    12 => ("Enhetens namn", "Namnet som enheten själv uppger – ofta det som syns i routerns lista."),
                    15 => ("Domännamn", ""),
                    50 => ("Begärd IP-adress", "Adressen som klienten vill ha – ofta den den hade förra gången."),
                    51 => ("Lånetid", "Hur länge adressen gäller innan den måste förnyas."),
                    54 => ("DHCP-server", "Vilken server som svarar (oftast routern)."),
                    55 => ("Efterfrågade tillval", "Vad klienten vill veta. Listan är olika för olika system och kan avslöja om det är Windows, iPhone eller Android."),
                    58 => ("Förnya efter", ""), 59 => ("Bind om efter", ""),
                    60 => ("Klienttyp (vendor class)", "Text som beskriver systemet, t.ex. MSFT 5.0 för Windows eller android-dhcp."),
                    61 => ("Klient-id", ""),
                    _ => ($"Tillval {code}", "")
                };
                options.Add(text, val, p, len + 2, help);
                // The message type is also copied onto the DHCP layer itself, so Discover, Offer
                // and the other steps show without opening the option list.
                if (code == 53) l.Add("Typ", val, p, len + 2, help);
                p += 2 + len;
            }
        }

        // ---------------- TLS ----------------

        private bool TryTls(int off, int end)
        {
            // Claims the payload as TLS only when it starts with a plausible record header:
            // content type 20–23, major version 3 and minor version at most 4. Example: 0x16 0x03
            // 0x01 starts a handshake record.
            if (!Has(off, 5)) return false;
            byte type = U8(off);
            if (type is < 20 or > 23 || U8(off + 1) != 3 || U8(off + 2) > 4) return false;
            int rlen = U16(off + 3);
            string name = type switch { 20 => "Byt till kryptering", 21 => "Varning", 22 => "Handskakning", _ => "Krypterad data" };
            // The layer covers the whole payload to end, while pend bounds only the first record.
            // Later records in the same segment are not split out.
            int pend = Math.Min(end, off + 5 + rlen);
            var l = Layer("TLS", name, off, end - off,
                "Transport Layer Security: krypteringen bakom HTTPS. I början av anslutningen syns vilken webbplats som efterfrågas (servernamnet), men allt innehåll efter handskakningen är krypterat.");
            l.Add("Posttyp", $"{name} ({type})", off, 1, "");
            l.Add("Version", $"{U8(off + 1)}.{U8(off + 2)}", off + 1, 2, "3.3 betyder TLS 1.2 i posthuvudet – även TLS 1.3 skriver så av kompatibilitetsskäl.");
            l.Add("Längd", $"{rlen} byte", off + 3, 2, "");
            // A handshake type byte and a 3-byte length follow the 5-byte record header. Only a
            // Client Hello is searched for a server name.
            if (type == 22 && Has(off + 5, 4))
            {
                byte hs = U8(off + 5);
                string s = hs switch { 1 => "Client Hello", 2 => "Server Hello", 11 => "Certifikat", 4 => "New Session Ticket", _ => $"Typ {hs}" };
                var hn = l.Add("Handskakning", s, off + 5, pend - off - 5,
                    hs == 1 ? "Webbläsaren eller programmet säger hej och berättar vilken webbplats det vill nå och vilka krypteringar det klarar." : "");
                if (hs == 1) Sni(hn, off, pend);
            }
            else if (type == 23)
                l.Add("Krypterad data", $"{pend - off - 5} byte", off + 5, pend - off - 5,
                    "Innehållet går inte att läsa utan nycklarna.");
            return true;
        }

        private void Sni(FieldNode parent, int rec, int end)
        {
            // Walks the Client Hello by its length-prefixed fields. Each skip first checks that
            // the next length field is present and returns quietly if it is not, so a partial
            // hello just yields no SNI row. Example: a 32-byte session id moves pos forward 33
            // bytes.
            int pos = rec + 5 + 4 + 2 + 32; // posthuvud + handskakningshuvud + version + random
            if (!Has(pos, 1)) return;
            pos += 1 + U8(pos); // session id
            if (!Has(pos, 2)) return;
            pos += 2 + U16(pos); // cipher suites
            if (!Has(pos, 1)) return;
            pos += 1 + U8(pos); // komprimering
            if (!Has(pos, 2)) return;
            // ext is the end of the extension block, capped at the end of the first record.
            int ext = Math.Min(end, pos + 2 + U16(pos));
            pos += 2;
            while (pos + 4 <= ext)
            {
                ushort type = U16(pos);
                int len = U16(pos + 2);
                // In the server_name extension (type 0), the list length is at pos+4, the name
                // type at pos+6, the name length at pos+7 and the name itself at pos+9. Only the
                // first name is shown.
                if (type == 0 && len >= 5 && Has(pos + 7, 2) && Has(pos + 9, U16(pos + 7)))
                {
                    int nlen = U16(pos + 7);
                    parent.Add("Servernamn (SNI)", Encoding.ASCII.GetString(Span(pos + 9, nlen)), pos + 9, nlen,
                            "Vilken webbplats som efterfrågas. Det skickas okrypterat (för det mesta), så den som ser trafiken kan se vilka sidor du besöker – men inte vad du gör där.")
                        .WithFilter("tls.sni == " + Quote(Encoding.ASCII.GetString(Span(pos + 9, nlen))));
                    parent.IsExpanded = true;
                    return;
                }
                pos += 4 + len;
            }
        }

        // ---------------- HTTP ----------------

        private bool TryHttp(int off, int end)
        {
            // Needs 8 bytes present, then matches the first bytes against request methods or the
            // start of a status line. Math.Min keeps the read within end.
            if (!Has(off, 8)) return false;
            string first = Encoding.ASCII.GetString(Span(off, Math.Min(8, end - off)));
            if (!new[] { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH ", "HTTP/1." }.Any(first.StartsWith))
                return false;
            var l = Layer("HTTP", "", off, end - off,
                "Hypertext Transfer Protocol utan kryptering. Allt syns i klartext – därför används nästan alltid HTTPS i dag. Okrypterad HTTP i hemmet kommer ofta från routrar, skrivare eller äldre enheter.");
            int pos = off;
            for (int rows = 0; pos < end && rows < 60; rows++)
            {
                // Lines are split on LF and trimmed of CR and LF, so both CRLF and bare LF work.
                // An empty line ends the headers, at most 60 lines are read, and any remaining
                // bytes become the content row.
                int lf = Array.IndexOf(data, (byte)'\n', pos, end - pos);
                int rend = lf < 0 ? end : lf + 1;
                string raw = Encoding.ASCII.GetString(data, pos, rend - pos).TrimEnd('\r', '\n');
                if (raw.Length == 0) { pos = rend; break; }
                int colon = raw.IndexOf(':');
                // The first line is the request or status line. Later lines with a colon after
                // position 0 are headers, and only Host gets a filter.
                if (rows == 0)
                    l.Add(raw.StartsWith("HTTP/") ? "Svarsrad" : "Förfrågan", raw, pos, rend - pos, "");
                else if (colon > 0)
                {
                    var name = raw[..colon];
                    var f = l.Add(name, raw[(colon + 1)..].Trim(), pos, rend - pos, HeaderHelp(name));
                    if (name.Trim().Equals("host", StringComparison.OrdinalIgnoreCase))
                        f.WithFilter("http.vard == " + Quote(f.Value));
                }
                else
                    l.Add("Rad", raw, pos, rend - pos, "");
                pos = rend;
            }
            if (pos < end) l.Add("Innehåll", $"{end - pos} byte", pos, end - pos, "");
            return true;
        }

        private static string HeaderHelp(string h) => h.ToLowerInvariant() switch
        {
            "host" => "Vilken webbplats på servern som efterfrågas.",
            "user-agent" => "Vilket program och system som frågar.",
            "authorization" => "Inloggningsuppgifter! I okrypterad HTTP kan de läsas av alla som ser trafiken.",
            "cookie" => "Kakor som webbplatsen sparat – kan identifiera dig.",
            "content-type" => "Vilken sorts innehåll som skickas.",
            "content-length" => "Hur många byte innehållet är.",
            _ => ""
        };

        /// <summary>
        /// Adds a data layer over off..end. An empty or inverted range adds nothing, so callers can
        /// pass leftover ranges without checking them first.
        /// </summary>
        public void Data(int off, int end, string explanation, string name = "Data")
        {
            if (end <= off) return;
            // A data node named from a port ("HTTP", "DNS") is not that protocol's layer, so it gets no filter.
            Layer(name, $"{end - off} byte", off, end - off, explanation).FilterExpr = null;
        }
    }
}
