/*
 * Finds where a captured packet's TCP or UDP payload sits inside its raw bytes, without copying
 * them. Locate picks the IP header start from the record's link type, reads the IPv4 or IPv6
 * header to learn the next protocol and where the IP data ends, then reads the transport header.
 * An unsupported link type, non-IP ethertype, non-first fragment, bad header or short buffer gives
 * null, and so does any out-of-range read.
 */
using System.Buffers.Binary;

namespace NetLens.Decoding;

/// <summary>
/// Where a packet's L4 payload lies inside its raw bytes: offset and length, plus the TCP
/// sequence number and flags (zero for UDP). Found by <see cref="PayloadLocator"/>, which never
/// throws and never copies: link + IP (walking IPv6 extension chains, refusing non-first IPv4
/// fragments) + TCP/UDP headers.
/// </summary>
public readonly record struct TransportPayload(bool Tcp, int Offset, int Length, uint Seq, byte Flags);

public static class PayloadLocator
{
    public static TransportPayload? Locate(PacketRecord p)
    {
        byte[] d = p.Data;
        try
        {
            int ip;
            switch (p.LinkType)
            {
                case QuickDecoder.LinkEthernet:
                {
                    if (d.Length < 14) return null;
                    int o = 12;
                    ushort et = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o)); o += 2;
                    // Each 802.1Q or 802.1ad tag is 4 bytes, with the inner ethertype 2 bytes into
                    // it, so one tag moves the IP start from 14 to 18.
                    while ((et == 0x8100 || et == 0x88A8) && d.Length >= o + 4) { et = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o + 2)); o += 4; }
                    if (et is not (0x0800 or 0x86DD)) return null;
                    ip = o;
                    break;
                }
                case QuickDecoder.LinkNull:   // BSD loopback
                case QuickDecoder.LinkLoop: // OpenBSD loopback
                    ip = 4;
                    break;
                case QuickDecoder.LinkRawAlt: case QuickDecoder.LinkRawAlt2: case QuickDecoder.LinkRaw: case QuickDecoder.LinkIPv4: case QuickDecoder.LinkIPv6: // raw IP
                    ip = 0;
                    break;
                default:
                    return null;
            }
            if (d.Length <= ip) return null;

            int capEnd = d.Length;
            int next;
            if ((d[ip] >> 4) == 4)  // IPv4
            {
                int ihl = (d[ip] & 0x0F) * 4;
                if (ihl < 20) return null;
                int totalLen = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(ip + 2));
                // Trims link padding: a 60-byte frame whose IP header starts at 14 with totalLen
                // 40 gets capEnd 54. A total length that is too small or runs past the captured
                // bytes is ignored.
                if (totalLen >= ihl && ip + totalLen <= d.Length) capEnd = ip + totalLen;
                ushort fo = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(ip + 6));
                if ((fo & 0x1FFF) != 0) return null; // non-first fragment — no L4 header
                next = d[ip + 9];
                ip += ihl;
            }
            else if ((d[ip] >> 4) == 6) // IPv6
            {
                int plen = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(ip + 4));
                capEnd = Math.Min(d.Length, ip + 40 + plen);
                next = d[ip + 6];
                ip += 40;
                // At most 8 extension headers are walked. Each length byte counts 8-byte units
                // beyond the first 8, so a length of 0 advances 8 bytes.
                for (int i = 0; i < 8 && (next is 0 or 43 or 60) && ip + 8 <= capEnd; i++) // hop-by-hop / routing / dest-opts
                {
                    next = d[ip];
                    ip += (d[ip + 1] + 1) * 8;
                }
            }
            else return null;

            if (next == 6 && ip + 20 <= capEnd) // TCP
            {
                // The data offset nibble counts 32-bit words, so 5 means a 20-byte header.
                int dataOff = (d[ip + 12] >> 4) * 4;
                if (dataOff < 20 || ip + dataOff > capEnd) return null;
                uint seq = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(ip + 4));
                return new TransportPayload(true, ip + dataOff, capEnd - ip - dataOff, seq, d[ip + 13]);
            }
            if (next == 17 && ip + 8 <= capEnd) // UDP
            {
                int udpLen = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(ip + 4));
                // A UDP length under 8 or past capEnd falls back to the captured end.
                int udpEnd = udpLen >= 8 && ip + udpLen <= capEnd ? ip + udpLen : capEnd;
                return new TransportPayload(false, ip + 8, udpEnd - ip - 8, 0, 0);
            }
            return null;
        }
        catch (ArgumentOutOfRangeException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }
}
