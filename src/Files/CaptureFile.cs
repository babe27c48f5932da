/*
 * Reads and writes packet captures byte by byte, as pcapng or as classic pcap. WritePcapNg writes
 * one section header. It then writes an interface block the first time each link type appears, and
 * an enhanced packet block for every packet, which points back to that interface by index;
 * timestamps are always written in microseconds. WritePcap writes a single global header and skips
 * packets whose link type differs from the first packet's. Read loads the whole file and picks a
 * parser from its first four bytes. Both parsers stop quietly at a record whose stated length
 * overruns the file, returning the packets already read.
 */
using System.Buffers.Binary;
using NetLens.Capture;
using NetLens.Decoding;

namespace NetLens.Files;

/// <summary>Läser och skriver fångster: pcapng (primärformatet) och klassisk pcap (alla tidsstämplar och länktyper).</summary>
public static class CaptureFile
{
    private const uint PcapMagicMicro = 0xA1B2C3D4;
    private const uint PcapMagicNano = 0xA1B23C4D;
    private const uint BlockSectionHeader = 0x0A0D0D0A;
    private const uint BlockInterface = 0x00000001;
    private const uint BlockObsoletePacket = 0x00000002;
    private const uint BlockSimplePacket = 0x00000003;
    private const uint BlockEnhancedPacket = 0x00000006;
    /// <summary>
    /// Used as the snap length in both the pcap global header and every pcapng interface block.
    /// </summary>
    private const int SnapLength = 262144;

    public static void WritePcapNg(string path, IReadOnlyList<RawPacket> packets)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var w = new BinaryWriter(fs);

        // Section Header Block med applikationens namn och version.
        byte[] app = System.Text.Encoding.UTF8.GetBytes(AppInfo.Name + " " + AppInfo.Version);
        // Pad4 rounds up to a multiple of four, so a 13-byte application string takes 16 bytes.
        int optLen = Pad4(app.Length);
        // The 32 bytes are type, length, byte-order magic, major, minor and the 8-byte section
        // length (24 in all), plus the option header and the end-of-options header. The final 4 is
        // the trailing length copy, so a 13-byte name gives 32 + 16 + 4 = 52.
        int sectionLen = 32 + optLen + 4;
        w.Write(BlockSectionHeader);
        w.Write(sectionLen);
        // The byte-order magic is written little-endian here, and the reader checks it at offset 8
        // to choose the section's byte order.
        w.Write(0x1A2B3C4D);
        w.Write((ushort)1);                 // major
        w.Write((ushort)0);                 // minor
        w.Write(-1L);                       // sektionslängd okänd
        w.Write((ushort)4);                 // shb_userappl
        w.Write((ushort)app.Length);
        w.Write(app);
        WritePadding(w, optLen - app.Length);
        w.Write((ushort)0);                 // opt_endofopt
        w.Write((ushort)0);
        w.Write(sectionLen);

        // Vi skriver nu ett gränssnittsblock per länktyp (oftast bara ett).
        var ifIndex = new Dictionary<int, uint>();
        foreach (RawPacket p in packets)
        {
            // Interface indices are handed out in order of first appearance (0, 1, ...), and each
            // interface block is written just before the first packet that needs it.
            if (!ifIndex.TryGetValue(p.LinkType, out uint idx))
            {
                idx = (uint)ifIndex.Count;
                ifIndex[p.LinkType] = idx;
                // Interface Description Block: linktype uint16, reserved uint16, snaplen uint32, inga optioner (mikrosekunder som standard).
                w.Write(BlockInterface);
                // 20 = 8-byte block header + linktype, reserved and snaplen (8) + trailing length
                // (4).
                w.Write(20);
                w.Write((ushort)p.LinkType);
                w.Write((ushort)0);
                w.Write(SnapLength);
                w.Write(20);
            }

            // No if_tsresol option is written, so readers apply the microsecond default; ToMicros
            // clamps times before the Unix epoch to zero.
            ulong micros = ToMicros(p.TimestampUtc);
            int dataLen = p.Data.Length;
            int paddedLen = Pad4(dataLen);

            byte[]? comment = string.IsNullOrEmpty(p.Comment) ? null : System.Text.Encoding.UTF8.GetBytes(p.Comment);
            // The option header (4), the padded comment and the end-of-options marker (4).
            int optionsLen = comment == null ? 0 : (4 + Pad4(comment.Length) + 4);
            // 28 bytes of fixed fields plus the 4-byte trailing length. For example, 60 data bytes
            // with no comment give 92, and adding a 5-byte comment gives 92 + 4 + 8 + 4 = 108.
            int total = 32 + paddedLen + optionsLen;

            w.Write(BlockEnhancedPacket);
            w.Write(total);
            w.Write(idx);
            // The 64-bit microsecond count is stored high word first, then low word.
            w.Write((uint)(micros >> 32));
            w.Write((uint)micros);
            w.Write(dataLen);
            // The original length is never written smaller than the captured length.
            w.Write(Math.Max(p.OriginalLength, dataLen));
            w.Write(p.Data);
            WritePadding(w, paddedLen - dataLen);
            if (comment != null)
            {
                w.Write((ushort)1); w.Write((ushort)comment.Length);
                w.Write(comment);
                WritePadding(w, Pad4(comment.Length) - comment.Length);
                w.Write((ushort)0); w.Write((ushort)0);
            }
            w.Write(total);
        }
    }

    /// <summary>Skriver klassisk pcap med en enda länktyp (pcap kan inte blanda). Paket med annan länktyp hoppas över; returnerar antalet överhoppade.</summary>
    public static int WritePcap(string path, IReadOnlyList<RawPacket> packets)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var w = new BinaryWriter(fs);
        // The first packet sets the file's single link type; an empty list still gets a valid
        // Ethernet header.
        int linkType = packets.Count > 0 ? packets[0].LinkType : QuickDecoder.LinkEthernet;
        w.Write(PcapMagicMicro);
        // Version 2.4, followed by zero timezone offset and zero sigfigs.
        w.Write((ushort)2); w.Write((ushort)4);
        w.Write(0); w.Write(0);
        w.Write(SnapLength);
        w.Write(linkType);
        int skipped = 0;
        foreach (RawPacket p in packets)
        {
            if (p.LinkType != linkType) { skipped++; continue; }
            ulong micros = ToMicros(p.TimestampUtc);
            // 1,500,000 microseconds becomes 1 second and 500000 microseconds.
            w.Write((uint)(micros / 1_000_000));
            w.Write((uint)(micros % 1_000_000));
            w.Write(p.Data.Length);
            w.Write(Math.Max(p.OriginalLength, p.Data.Length));
            w.Write(p.Data);
        }
        return skipped;
    }

    /// <summary>Läser en fångstfil i pcapng- eller klassiskt pcap-format.</summary>
    public static List<RawPacket> Read(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        // 24 bytes is the classic pcap global header size, and it is also enough to read a pcapng
        // block type and its byte-order magic.
        if (b.Length < 24)
        {
            throw new InvalidDataException("Filen är för liten för att vara en fångstfil.");
        }
        // The section header type bytes 0A 0D 0D 0A read the same in either byte order, so this
        // check works before the byte order is known.
        if (BinaryPrimitives.ReadUInt32LittleEndian(b) == BlockSectionHeader)
        {
            return ReadPcapNg(b);
        }
        return ReadPcap(b);
    }

    private static List<RawPacket> ReadPcap(byte[] b)
    {
        // Whichever of the four values matches gives both the file's byte order and whether the
        // fraction field holds microseconds or nanoseconds.
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(b);
        uint magicBig = BinaryPrimitives.ReadUInt32BigEndian(b);
        bool le; bool nano;
        if (magic == PcapMagicMicro) (le, nano) = (true, false);
        else if (magic == PcapMagicNano) (le, nano) = (true, true);
        else if (magicBig == PcapMagicMicro) (le, nano) = (false, false);
        else if (magicBig == PcapMagicNano) (le, nano) = (false, true);
        else throw new InvalidDataException("Filen är varken pcap eller pcapng.");

        uint U32(int o) => le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
        // Only the low 28 bits of the link-type field are kept.
        int linkType = (int)U32(20) & 0x0FFFFFFF;
        var result = new List<RawPacket>();
        int off = 24;
        while (off + 16 <= b.Length)
        {
            uint tsSec = U32(off);
            uint tsFrac = U32(off + 4);
            uint inclLen = U32(off + 8);
            uint origLen = U32(off + 12);
            off += 16;
            // A record that claims more bytes than remain ends the read; earlier packets are still
            // returned.
            if (inclLen > (uint)(b.Length - off)) { break; }
            byte[] data = b.AsSpan(off, (int)inclLen).ToArray();
            off += (int)inclLen;
            // Ticks are 100 ns, so nanoseconds are divided by 100 and microseconds multiplied by
            // 10; 1500 ns becomes 15 ticks.
            long ticks = DateTime.UnixEpoch.Ticks + tsSec * TimeSpan.TicksPerSecond + (long)(nano ? tsFrac / 100 : tsFrac * (ulong)TimeSpan.TicksPerMicrosecond);
            result.Add(new RawPacket(new DateTime(ticks, DateTimeKind.Utc), linkType, data, (int)Math.Min(origLen, int.MaxValue)));
        }
        return result;
    }

    private static List<RawPacket> ReadPcapNg(byte[] b)
    {
        var result = new List<RawPacket>();
        // Interface ids are per section, so this list is cleared at each section header;
        // TicksPerUnit converts a block's raw timestamp units into 100-ns ticks.
        var ifaces = new List<(int LinkType, double TicksPerUnit)>();
        bool le = true;

        uint U32(int o) => le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
        ushort U16(int o) => le ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(o));

        int off = 0;
        while (off + 12 <= b.Length)
        {
            // Reading little-endian first is enough to spot a section header, and other block
            // types are re-read in the section's byte order.
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off));
            if (type == BlockSectionHeader)
            {
                uint bom = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off + 8));
                le = bom == 0x1A2B3C4D;
                ifaces.Clear();
            }
            else if (!le) { type = U32(off); }
            uint len = U32(off + 4);
            // A block must hold at least its header and trailer and must fit in the remaining
            // bytes; otherwise parsing stops.
            if (len < 12 || len > (uint)(b.Length - off)) { break; }
            // end is the offset of the trailing length copy, so option loops must stay below it.
            int body = off + 8, end = off + (int)len - 4;

            switch (type)
            {
                case BlockInterface:
                {
                    int lt = U16(body);
                    double ticksPerUnit = TimeSpan.TicksPerMicrosecond;
                    // Skips linktype, reserved and snaplen to reach the options.
                    int o = body + 8;
                    while (o + 4 <= end)
                    {
                        int optCode = U16(o), optLen = U16(o + 2);
                        if (optCode == 0) break;
                        // Option 9 is if_tsresol. With the high bit set, the rest is a power of
                        // two; otherwise it is a power of ten. A value of 6 gives 10^6 units per
                        // second and 10 ticks per unit, and 9 gives 0.01.
                        if (optCode == 9 && optLen >= 1 && o + 4 < end)
                        {
                            byte res = b[o + 4];
                            double unitsPerSec = (res & 0x80) != 0 ? Math.Pow(2, res & 0x7F) : Math.Pow(10, res);
                            ticksPerUnit = TimeSpan.TicksPerSecond / unitsPerSec;
                        }
                        o += 4 + Pad4(optLen);
                    }
                    ifaces.Add((lt, ticksPerUnit));
                    break;
                }
                case BlockObsoletePacket:
                case BlockEnhancedPacket:
                {
                    // A block too short for the 20-byte packet header is skipped.
                    if (end - body < 20) { break; }
                    // The obsolete block keeps a 16-bit interface id in the same first bytes where
                    // the enhanced block has a 32-bit one.
                    int ifIdx = type == BlockEnhancedPacket ? (int)U32(body) : U16(body);
                    ulong ts = ((ulong)U32(body + 4) << 32) | U32(body + 8);
                    uint capLen = U32(body + 12), origLen = U32(body + 16);
                    int pos = body + 20;
                    // A captured length that overruns the block skips only this block; the loop
                    // continues with the next one.
                    if (capLen > (uint)(end - pos)) { break; }
                    // An unknown interface index falls back to Ethernet with microsecond
                    // timestamps.
                    var iface = ifIdx < ifaces.Count ? ifaces[ifIdx] : (LinkType: QuickDecoder.LinkEthernet, TicksPerUnit: TimeSpan.TicksPerMicrosecond);
                    // At microsecond resolution, ts = 1,000,000 gives 10,000,000 ticks, one second
                    // after the epoch.
                    long ticks = DateTime.UnixEpoch.Ticks + (long)(ts * iface.TicksPerUnit);
                    string? comment = null;
                    // Paketets opt_comment läses in som kommentar.
                    int o = pos + Pad4((int)capLen);
                    // Only enhanced blocks are scanned for options, and if several comment options
                    // appear, the last one is kept.
                    while (type == BlockEnhancedPacket && o + 4 <= end)
                    {
                        int optCode = U16(o), optLen = U16(o + 2);
                        if (optCode == 0 || o + 4 + optLen > end) break;
                        if (optCode == 1) comment = System.Text.Encoding.UTF8.GetString(b, o + 4, optLen);
                        o += 4 + Pad4(optLen);
                    }
                    result.Add(new RawPacket(new DateTime(ticks, DateTimeKind.Utc), iface.LinkType, b.AsSpan(pos, (int)capLen).ToArray(), (int)Math.Min(origLen, int.MaxValue), comment));
                    break;
                }
                case BlockSimplePacket:
                {
                    uint origLen = U32(body);
                    int pos = body + 4;
                    // A simple packet has no captured-length field, so the captured length is the
                    // smaller of the original length and the bytes before the trailer. It also has
                    // no timestamp, so the epoch is used.
                    int capLen = Math.Min((int)Math.Min(origLen, int.MaxValue), end - pos);
                    if (capLen < 0) break;
                    int linkType = ifaces.Count > 0 ? ifaces[0].LinkType : QuickDecoder.LinkEthernet;
                    result.Add(new RawPacket(DateTime.UnixEpoch, linkType, b.AsSpan(pos, capLen).ToArray(), (int)Math.Min(origLen, int.MaxValue)));
                    break;
                }
            }
            // Unknown block types fall through the switch and are skipped by their length.
            off += (int)len;
        }
        return result;
    }

    private static ulong ToMicros(DateTime utc) =>
        (ulong)Math.Max(0, (utc.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMicrosecond);

    /// <summary>
    /// Rounds up to the next multiple of four, so 5 becomes 8 and 8 stays 8.
    /// </summary>
    private static int Pad4(int n) => (n + 3) & ~3;

    private static void WritePadding(BinaryWriter w, int count)
    {
        for (int i = 0; i < count; i++) { w.Write((byte)0); }
    }
}
