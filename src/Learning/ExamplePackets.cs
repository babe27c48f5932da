/*
 * Builds hand-made Ethernet captures for each lesson as lists of RawPacket, choosing the scenario
 * by a string id. Static helpers encode the application payloads: DNS messages, DHCP messages, TLS
 * records, a ClientHello, and pseudo-random filler. The nested Builder wraps each payload in UDP,
 * TCP, ICMP or ARP, then IPv4 and Ethernet, and stamps it with a running clock. TcpConversation
 * sits on top of one Builder and keeps both sequence counters. Each call must therefore follow the
 * order Handshake, data, Close for the acknowledgement numbers to line up.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using NetLens.Capture;
using NetLens.Decoding;

namespace NetLens.Learning;

/// <summary>
/// Hand-built example captures for the lessons: complete Ethernet frames for
/// DNS, TCP/HTTP, TLS, ARP, DHCP and ping, timestamped as if recorded half a
/// minute ago, so a lesson can be explored without capturing live traffic.
/// </summary>
public static class ExamplePackets
{
    /// <summary>
    /// Returns an empty list for an id with no case, because the switch has no default. A fresh
    /// Builder per call means each capture starts about thirty seconds before the call, and its IP
    /// identifiers start from the same value.
    /// </summary>
    public static List<RawPacket> Build(string id)
    {
        var b = new Builder();
        switch (id)
        {
            case "dns":
                // The query's id and source port must be repeated in the response below, so that a
                // decoder can pair the two.
                b.Udp(PcMac, RouterMac, Pc, Router, 53812, 53, DnsQuery(20266, "skolsidan.example", 1), 128);
                b.Wait(14);
                b.Udp(RouterMac, PcMac, Router, Pc, 53, 53812, DnsResponse(20266, "skolsidan.example", 1, null, [IPAddress.Parse("203.0.113.11")], 0), 128);
                b.Wait(40);
                b.Udp(PcMac, RouterMac, Pc, Router, 61230, 53, DnsQuery(30657, "www.youtube.com", 1), 128);
                b.Wait(22);
                // With a CNAME, the response holds three answers: the alias record, then two A
                // records that point at the alias name.
                b.Udp(RouterMac, PcMac, Router, Pc, 53, 61230, DnsResponse(30657, "www.youtube.com", 1, "youtube-ui.l.google.com", [IPAddress.Parse("142.250.74.110"), IPAddress.Parse("142.250.74.142")], 0), 128);
                b.Wait(30);
                b.Udp(PcMac, RouterMac, Pc, Router, 50110, 53, DnsQuery(6973, "felstavad-adress.se", 1), 128);
                b.Wait(18);
                // rcode 3: the name does not exist
                b.Udp(RouterMac, PcMac, Router, Pc, 53, 50110, DnsResponse(6973, "felstavad-adress.se", 1, null, [], 3), 128);
                break;

            case "http":
            {
                // The two initial sequence numbers are arbitrary. TcpConversation advances them
                // itself, so later segments never pass explicit numbers.
                var tcp = new TcpConversation(b, PcMac, RouterMac, Pc, Web, 52144, 80, 439041101u, 2130711092u);
                tcp.Handshake();
                tcp.ClientSends(Encoding.ASCII.GetBytes("GET /index.html HTTP/1.1\r\nHost: exempel.se\r\nUser-Agent: Mozilla/5.0 (Windows NT 10.0)\r\nAccept: text/html\r\nConnection: close\r\n\r\n"));
                tcp.ServerSends(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: 94\r\nConnection: close\r\n\r\n<html><head><title>Exempel</title></head><body><h1>Hej från exempelservern</h1></body></html>"));
                tcp.Close();
                break;
            }

            case "tls":
            {
                b.Udp(PcMac, RouterMac, Pc, Router, 58001, 53, DnsQuery(8738, "www.youtube.com", 1), 128);
                b.Wait(15);
                b.Udp(RouterMac, PcMac, Router, Pc, 53, 58001, DnsResponse(8738, "www.youtube.com", 1, null, [IPAddress.Parse("142.250.74.110")], 0), 128);
                b.Wait(2);
                // Connects to the address the DNS answer just returned, so the lesson can follow
                // the name lookup into the encrypted connection.
                var tcp = new TcpConversation(b, PcMac, RouterMac, Pc, IPAddress.Parse("142.250.74.110"), 52200, 443, 195935983u, 1592594996u);
                tcp.Handshake();
                tcp.ClientSends(ClientHello("www.youtube.com"));
                // Content type 22 is a handshake record and 23 is application data. Their bodies
                // are Fill output, so only the record headers decode.
                tcp.ServerSends(TlsRecord(22, Fill(120, 90)));
                tcp.ServerSends(TlsRecord(23, Fill(900, 60)));
                tcp.ClientSends(TlsRecord(23, Fill(80, 113)));
                tcp.ClientSends(TlsRecord(23, Fill(420, 46)));
                tcp.ServerSends(TlsRecord(23, Fill(1300, 147)));
                break;
            }

            case "arp":
                // An ARP request carries an all-zero target MAC, because that address is what it
                // asks for.
                b.Arp(PcMac, Broadcast, 1, PcMac, Pc, new byte[6], Router);
                b.Wait(2);
                b.Arp(RouterMac, PcMac, 2, RouterMac, Router, PcMac, Pc);
                b.Wait(900);
                // Gratuitous ARP: the phone announces its own address
                b.Arp(PhoneMac, Broadcast, 1, PhoneMac, IPAddress.Parse("192.168.1.34"), new byte[6], IPAddress.Parse("192.168.1.34"));
                break;

            case "dhcp":
            {
                IPAddress offered = IPAddress.Parse("192.168.1.34");
                uint xid = 956560166u;
                // Discover, Offer, Request, Ack
                b.Dhcp(PhoneMac, Broadcast, IPAddress.Any, IPAddress.Broadcast, 68, 67, Dhcp(1, xid, PhoneMac, IPAddress.Any, 1, "Elevens-iPhone", null, null));
                b.Wait(3);
                // The Offer puts the offered address in yiaddr. Passing Router as server adds the
                // server-id, lease, mask, router and DNS options.
                b.Dhcp(RouterMac, Broadcast, Router, IPAddress.Broadcast, 67, 68, Dhcp(2, xid, PhoneMac, offered, 2, null, Router, null));
                b.Wait(5);
                b.Dhcp(PhoneMac, Broadcast, IPAddress.Any, IPAddress.Broadcast, 68, 67, Dhcp(1, xid, PhoneMac, IPAddress.Any, 3, "Elevens-iPhone", null, offered));
                b.Wait(3);
                b.Dhcp(RouterMac, Broadcast, Router, IPAddress.Broadcast, 67, 68, Dhcp(2, xid, PhoneMac, offered, 5, null, Router, null));
                break;
            }

            case "ping":
                // Three echo rounds, with reply delays of 13, 14 and 15 ms, and one second between
                // rounds. Type 8 is an echo request and type 0 an echo reply.
                for (ushort seq = 1; seq <= 3; seq++)
                {
                    b.Icmp(PcMac, RouterMac, Pc, IPAddress.Parse("8.8.8.8"), 8, 1, seq, 128);
                    b.Wait(12 + seq);
                    b.Icmp(RouterMac, PcMac, IPAddress.Parse("8.8.8.8"), Pc, 0, 1, seq, 117);
                    b.Wait(1000);
                }
                break;
        }
        return b.Packets;
    }

    private static byte[] Name(string name)
    {
        var ms = new MemoryStream();
        foreach (string label in name.Split('.'))
        {
            byte[] bytes = Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        ms.WriteByte(0);
        return ms.ToArray();
    }

    /// <summary>
    /// The 12-byte header sets only the id, the recursion-desired bit and a question count of one.
    /// All other counts are zero.
    /// </summary>
    private static byte[] DnsQuery(ushort id, string name, ushort type)
    {
        var ms = new MemoryStream();
        // Header: id, recursion desired, one question
        ms.Write([(byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0]);
        ms.Write(Name(name));
        // Type 1 is an A record, and the final 0, 1 is class IN.
        ms.Write([(byte)(type >> 8), (byte)type, 0, 1]);
        return ms.ToArray();
    }

    /// <summary>
    /// Answer records use compression pointers (192 plus an offset) instead of repeating names.
    /// Pointer 192, 12 reaches the question name, which always begins right after the 12-byte
    /// header.
    /// </summary>
    private static byte[] DnsResponse(ushort id, string name, ushort type, string? cname, IPAddress[] addresses, int rcode = 0)
    {
        // The answer count is written into a single byte of the header.
        int answers = addresses.Length + (cname != null ? 1 : 0);
        var ms = new MemoryStream();
        // Flag byte 129 sets the response and recursion-desired bits. The next byte sets
        // recursion-available and ORs in rcode, so rcode 3 gives 131.
        ms.Write([(byte)(id >> 8), (byte)id, 129, (byte)(128 | rcode), 0, 1, 0, (byte)answers, 0, 0, 0, 0]);
        ms.Write(Name(name));
        ms.Write([(byte)(type >> 8), (byte)type, 0, 1]);

        // Offset of the name the address records point at: the question name
        // unless a CNAME record comes first.
        int target = 12;
        if (cname != null)
        {
            byte[] alias = Name(cname);
            // The CNAME record is the pointer to the question, type 5, class 1, TTL 3600 seconds,
            // and the alias length, which is 12 bytes before the alias itself.
            ms.Write([192, 12, 0, 5, 0, 1, 0, 0, 14, 16, (byte)(alias.Length >> 8), (byte)alias.Length]);
            target = (int)ms.Position;
            ms.Write(alias);
        }
        foreach (IPAddress address in addresses)
        {
            // Each A record is the pointer, type 1, class 1, TTL 300 seconds and a 4-byte address
            // length. It therefore only suits IPv4 addresses.
            ms.Write([192, (byte)target, 0, 1, 0, 1, 0, 0, 1, 44, 0, 4]);
            ms.Write(address.GetAddressBytes());
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a BOOTP/DHCP message: the 240-byte fixed part (236 BOOTP bytes plus the cookie), then
    /// options as code, length, value.
    /// </summary>
    private static byte[] Dhcp(byte op, uint xid, byte[] clientMac, IPAddress yiaddr, byte type, string? hostname, IPAddress? server, IPAddress? requested = null)
    {
        // Fields left zero include hops, secs, ciaddr, siaddr, giaddr, sname and file. Hardware
        // type 1 with length 6 means an Ethernet MAC.
        byte[] fixedPart = new byte[240];
        fixedPart[0] = op;
        fixedPart[1] = 1;
        fixedPart[2] = 6;
        BinaryPrimitives.WriteUInt32BigEndian(fixedPart.AsSpan(4), xid);
        // Broadcast flag
        BinaryPrimitives.WriteUInt16BigEndian(fixedPart.AsSpan(10), 0x8000);
        yiaddr.GetAddressBytes().CopyTo(fixedPart, 16);
        clientMac.CopyTo(fixedPart, 28);
        // Magic cookie
        fixedPart[236] = 99;
        fixedPart[237] = 130;
        fixedPart[238] = 83;
        fixedPart[239] = 99;

        var ms = new MemoryStream();
        ms.Write(fixedPart);
        // Option 53 is the DHCP message type and must come first among the options here. Discover
        // is 1, Offer 2, Request 3 and Ack 5.
        ms.Write([53, 1, type]);
        if (hostname != null)
        {
            byte[] host = Encoding.ASCII.GetBytes(hostname);
            // Option 12, the hostname. Its length must fit in one byte.
            ms.Write([12, (byte)host.Length]);
            ms.Write(host);
        }
        if (requested != null)
        {
            ms.Write([50, 4]);
            ms.Write(requested.GetAddressBytes());
        }
        // Only client messages (op 1) carry option 55, a parameter request list of six option
        // codes.
        if (op == 1)
        {
            ms.Write([55, 6, 1, 3, 6, 15, 119, 252]);
        }
        // Server replies name the server in option 54. They also give it as router (option 3) and
        // DNS server (option 6), with a /24 mask (option 1).
        if (server != null)
        {
            ms.Write([54, 4]);
            ms.Write(server.GetAddressBytes());
            // Option 51, a lease time of 86400 seconds, which is one day.
            ms.Write([51, 4, 0, 1, 81, 128]);
            ms.Write([1, 4, 255, 255, 255, 0]);
            ms.Write([3, 4]);
            ms.Write(server.GetAddressBytes());
            ms.Write([6, 4]);
            ms.Write(server.GetAddressBytes());
        }
        // Option 255 ends the option list.
        ms.WriteByte(255);
        return ms.ToArray();
    }

    /// <summary>
    /// Wraps a body in a 5-byte TLS record header: content type, version 3.3, and a 16-bit
    /// big-endian length.
    /// </summary>
    private static byte[] TlsRecord(byte type, byte[] body)
    {
        byte[] record = new byte[5 + body.Length];
        record[0] = type;
        record[1] = 3;
        record[2] = 3;
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(3), (ushort)body.Length);
        body.CopyTo(record, 5);
        return record;
    }

    /// <summary>
    /// Builds a full ClientHello record whose only readable detail is the server name. The random
    /// and session id bytes come from Fill, so they are the same every run.
    /// </summary>
    private static byte[] ClientHello(string sni)
    {
        byte[] host = Encoding.ASCII.GetBytes(sni);

        // The server_name extension nests three lengths. For a 15-byte host, the extension data is
        // 20 bytes and the name list 18, then name type 0, then the 15. Supported_versions lists
        // 3.4 and 3.3.
        var extensions = new MemoryStream();
        // server_name extension
        extensions.Write([0, 0,
            (byte)(host.Length + 5 >> 8), (byte)(host.Length + 5),
            (byte)(host.Length + 3 >> 8), (byte)(host.Length + 3),
            0,
            (byte)(host.Length >> 8), (byte)host.Length]);
        extensions.Write(host);
        // supported_versions: TLS 1.3 and 1.2
        extensions.Write([0, 43, 0, 5, 4, 3, 4, 3, 3]);

        // Version 3.3 is the legacy version field. The 32-byte random follows, then a 32-byte
        // session id with its length byte.
        var hello = new MemoryStream();
        hello.Write([3, 3]);
        hello.Write(Fill(32, 167));
        hello.WriteByte(32);
        hello.Write(Fill(32, 30));
        // Three cipher suites, given as six bytes: 0x1301, 0x1302 and 0x1303.
        hello.Write([0, 6, 19, 1, 19, 2, 19, 3]);
        // One compression method, null.
        hello.Write([1, 0]);
        byte[] ext = extensions.ToArray();
        hello.Write([(byte)(ext.Length >> 8), (byte)ext.Length]);
        hello.Write(ext);
        byte[] body = hello.ToArray();

        // The handshake header is type 1 (ClientHello) plus a 24-bit body length, split over three
        // bytes.
        byte[] handshake = new byte[4 + body.Length];
        handshake[0] = 1;
        handshake[1] = (byte)(body.Length >> 16);
        handshake[2] = (byte)(body.Length >> 8);
        handshake[3] = (byte)body.Length;
        body.CopyTo(handshake, 4);

        byte[] record = TlsRecord(22, handshake);
        // Lowers the record-layer minor version to 1, so this record alone reports 3.1 while the
        // hello inside still says 3.3.
        record[2] = 1;
        return record;
    }

    /// <summary>
    /// Produces n repeatable bytes from a seed with a xorshift loop, so example payloads look
    /// random but never change between runs. Seed 0 would stay at zero and give all-zero bytes.
    /// </summary>
    private static byte[] Fill(int n, byte seed)
    {
        byte[] data = new byte[n];
        // The byte seed widens to uint, and the product wraps modulo 2^32.
        uint x = seed * 2654435761u;
        for (int i = 0; i < n; i++)
        {
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            data[i] = (byte)x;
        }
        return data;
    }

    /// <summary>
    /// The fixed hosts of the examples. MAC arrays are copied into frames, never modified.
    /// </summary>
    private static readonly byte[] PcMac = [0, 26, 43, 60, 77, 94];
    private static readonly byte[] RouterMac = [4, 66, 26, 170, 187, 204];
    private static readonly byte[] PhoneMac = [106, 17, 34, 51, 68, 85];
    private static readonly byte[] Broadcast = [255, 255, 255, 255, 255, 255];
    private static readonly IPAddress Pc = IPAddress.Parse("192.168.1.20");
    private static readonly IPAddress Router = IPAddress.Parse("192.168.1.1");
    private static readonly IPAddress Web = IPAddress.Parse("93.184.215.14");

    /// <summary>
    /// Lesson ids and titles. Each Id here has a matching case in Build.
    /// </summary>
    public static readonly (string Id, string Title)[] All =
    [
        ("dns", "DNS – fråga och svar"),
        ("http", "TCP och HTTP – uppkoppling, sida, nedkoppling"),
        ("tls", "HTTPS – TLS med servernamn"),
        ("arp", "ARP – vem har adressen?"),
        ("dhcp", "DHCP – en mobil får en adress"),
        ("ping", "Ping – ICMP fråga och svar"),
    ];

    /// <summary>
    /// Accumulates frames with a clock and an IP identification counter that are shared by every
    /// packet it adds.
    /// </summary>
    private sealed class Builder
    {
        public List<RawPacket> Packets { get; } = new List<RawPacket>();

        /// <summary>
        /// Captures are placed in the recent past, so their timestamps look like a recording made
        /// half a minute earlier.
        /// </summary>
        private DateTime _time = DateTime.UtcNow.AddSeconds(-30);
        private ushort _ipId = 7238;

        public void Wait(double ms)
        {
            _time = _time.AddMilliseconds(ms);
        }

        /// <summary>
        /// Pads short frames with zeros to the 60-byte Ethernet minimum, without the FCS. An ARP
        /// frame is 42 bytes before padding. The IP total length still covers only the real packet.
        /// </summary>
        private void Add(byte[] frame)
        {
            if (frame.Length < 60)
            {
                Array.Resize(ref frame, 60);
            }
            // Both the captured and the original length are the padded length. The clock then
            // moves on 0.3 ms, so two frames never share a timestamp even without Wait.
            Packets.Add(new RawPacket(_time, QuickDecoder.LinkEthernet, frame, frame.Length, null));
            _time = _time.AddMilliseconds(0.3);
        }

        /// <summary>
        /// Frame layout: destination MAC first, then source MAC, then the EtherType (2048 for IPv4,
        /// 2054 for ARP).
        /// </summary>
        private static byte[] Eth(byte[] src, byte[] dst, ushort type, byte[] payload)
        {
            byte[] frame = new byte[14 + payload.Length];
            dst.CopyTo(frame, 0);
            src.CopyTo(frame, 6);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(12), type);
            payload.CopyTo(frame, 14);
            return frame;
        }

        /// <summary>
        /// Builds a 20-byte IPv4 header with no options. Every packet takes the next identification
        /// value, which wraps after 65535.
        /// </summary>
        private byte[] Ip(IPAddress src, IPAddress dst, byte proto, byte[] payload, byte ttl = 128)
        {
            byte[] packet = new byte[20 + payload.Length];
            // 69 is 0x45, meaning version 4 and a header length of 5 words.
            packet[0] = 69;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), _ipId++);
            // Don't fragment
            packet[6] = 64;
            packet[8] = ttl;
            packet[9] = proto;
            src.GetAddressBytes().CopyTo(packet, 12);
            dst.GetAddressBytes().CopyTo(packet, 16);
            // The checksum covers only the header and is computed while its own field is still
            // zero. That is why copying the payload afterwards does not affect it.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), Checksum(packet.AsSpan(0, 20)));
            payload.CopyTo(packet, 20);
            return packet;
        }

        /// <summary>
        /// The UDP checksum field stays zero, and the length covers the 8-byte header plus data.
        /// </summary>
        public void Udp(byte[] srcMac, byte[] dstMac, IPAddress src, IPAddress dst, int sport, int dport, byte[] data, byte ttl = 128)
        {
            byte[] segment = new byte[8 + data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(0), (ushort)sport);
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2), (ushort)dport);
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(4), (ushort)segment.Length);
            data.CopyTo(segment, 8);
            Add(Eth(srcMac, dstMac, 2048, Ip(src, dst, 17, segment, ttl)));
        }

        /// <summary>
        /// DHCP datagrams go out with TTL 64 instead of the default 128.
        /// </summary>
        public void Dhcp(byte[] srcMac, byte[] dstMac, IPAddress src, IPAddress dst, int sport, int dport, byte[] data)
        {
            Udp(srcMac, dstMac, src, dst, sport, dport, data, 64);
        }

        /// <summary>
        /// Builds a TCP segment with a fixed window of 64240. When mss is true, the header grows by
        /// one 4-byte option.
        /// </summary>
        public void Tcp(byte[] srcMac, byte[] dstMac, IPAddress src, IPAddress dst, int sport, int dport, uint seq, uint ack, byte flags, byte[] data, bool mss = false, byte ttl = 128)
        {
            int headerLength = mss ? 24 : 20;
            byte[] segment = new byte[headerLength + data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(0), (ushort)sport);
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2), (ushort)dport);
            BinaryPrimitives.WriteUInt32BigEndian(segment.AsSpan(4), seq);
            BinaryPrimitives.WriteUInt32BigEndian(segment.AsSpan(8), ack);
            // The data offset counts 32-bit words in the high nibble: 20 bytes gives 80, 24 bytes
            // gives 96.
            segment[12] = (byte)(headerLength / 4 << 4);
            segment[13] = flags;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(14), 64240);
            if (mss)
            {
                // Option kind 2, length 4, value 1460: the maximum segment size.
                segment[20] = 2;
                segment[21] = 4;
                BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(22), 1460);
            }
            data.CopyTo(segment, headerLength);
            Add(Eth(srcMac, dstMac, 2048, Ip(src, dst, 6, segment, ttl)));
        }

        /// <summary>
        /// ARP for Ethernet and IPv4: hardware type 1, protocol 2048, address sizes 6 and 4. Op is
        /// 1 for a request and 2 for a reply.
        /// </summary>
        public void Arp(byte[] ethSrc, byte[] ethDst, ushort op, byte[] senderMac, IPAddress senderIp, byte[] targetMac, IPAddress targetIp)
        {
            byte[] arp = new byte[28];
            BinaryPrimitives.WriteUInt16BigEndian(arp.AsSpan(0), 1);
            BinaryPrimitives.WriteUInt16BigEndian(arp.AsSpan(2), 2048);
            arp[4] = 6;
            arp[5] = 4;
            BinaryPrimitives.WriteUInt16BigEndian(arp.AsSpan(6), op);
            senderMac.CopyTo(arp, 8);
            senderIp.GetAddressBytes().CopyTo(arp, 14);
            targetMac.CopyTo(arp, 18);
            targetIp.GetAddressBytes().CopyTo(arp, 24);
            Add(Eth(ethSrc, ethDst, 2054, arp));
        }

        /// <summary>
        /// Echo message layout: type, code 0, checksum, identifier and sequence, then a 32-byte
        /// payload, 40 bytes in all.
        /// </summary>
        public void Icmp(byte[] srcMac, byte[] dstMac, IPAddress src, IPAddress dst, byte type, ushort id, ushort seq, byte ttl = 128)
        {
            byte[] payload = Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwabcdefghi");
            byte[] message = new byte[8 + payload.Length];
            message[0] = type;
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), id);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), seq);
            payload.CopyTo(message, 8);
            // The checksum is taken over the whole message while its field is still zero, then
            // written into bytes 2 to 3.
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), Checksum(message));
            Add(Eth(srcMac, dstMac, 2048, Ip(src, dst, 1, message, ttl)));
        }

        /// <summary>
        /// Internet checksum: sums big-endian 16-bit words and treats an odd last byte as a high
        /// byte. It folds carries back in and returns the complement. For example, a sum of 0x12345
        /// folds to 0x2346.
        /// </summary>
        private static ushort Checksum(ReadOnlySpan<byte> data)
        {
            uint sum = 0;
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                sum += (uint)data[i] << 8 | data[i + 1];
            }
            if (data.Length % 2 == 1)
            {
                sum += (uint)data[data.Length - 1] << 8;
            }
            while (sum >> 16 != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (ushort)~sum;
        }
    }

    /// <summary>
    /// Holds the next sequence number each side will send. Every segment it emits acknowledges the
    /// other side's current counter.
    /// </summary>
    private sealed class TcpConversation(Builder builder, byte[] cMac, byte[] sMac, IPAddress c, IPAddress s, int cPort, int sPort, uint cSeq, uint sSeq)
    {
        private uint _clientSeq = cSeq;
        private uint _serverSeq = sSeq;

        public void Handshake()
        {
            // SYN, SYN+ACK, ACK
            builder.Tcp(cMac, sMac, c, s, cPort, sPort, _clientSeq, 0, 2, [], true, 128);
            builder.Wait(24);
            // The SYN+ACK acknowledges _clientSeq + 1 before either counter moves. Each SYN uses one
            // sequence number, so both sides advance only afterwards.
            builder.Tcp(sMac, cMac, s, c, sPort, cPort, _serverSeq, _clientSeq + 1, 18, [], true, 56);
            _clientSeq++;
            _serverSeq++;
            builder.Wait(1);
            // Flag 16 is a bare ACK. Only the SYN and the SYN+ACK carry the MSS option.
            builder.Tcp(cMac, sMac, c, s, cPort, sPort, _clientSeq, _serverSeq, 16, [], false, 128);
        }

        /// <summary>
        /// The client sends with PSH+ACK (24). Its counter grows by the data length, and the
        /// server's ACK 22 ms later acknowledges that new value.
        /// </summary>
        public void ClientSends(byte[] data)
        {
            builder.Wait(1);
            builder.Tcp(cMac, sMac, c, s, cPort, sPort, _clientSeq, _serverSeq, 24, data, false, 128);
            _clientSeq += (uint)data.Length;
            builder.Wait(22);
            // Server segments use TTL 56 and client segments 128, so the two directions can be
            // told apart by their hop counts.
            builder.Tcp(sMac, cMac, s, c, sPort, cPort, _serverSeq, _clientSeq, 16, [], false, 56);
        }

        /// <summary>
        /// Mirrors ClientSends. A quick client ACK follows 1 ms after the server's data.
        /// </summary>
        public void ServerSends(byte[] data)
        {
            builder.Wait(3);
            builder.Tcp(sMac, cMac, s, c, sPort, cPort, _serverSeq, _clientSeq, 24, data, false, 56);
            _serverSeq += (uint)data.Length;
            builder.Wait(1);
            builder.Tcp(cMac, sMac, c, s, cPort, sPort, _clientSeq, _serverSeq, 16, [], false, 128);
        }

        /// <summary>
        /// Must come after all data, since the FINs use the final sequence numbers. Flag 17 is
        /// FIN+ACK.
        /// </summary>
        public void Close()
        {
            // Server FIN, client FIN, final ACK
            builder.Wait(2);
            builder.Tcp(sMac, cMac, s, c, sPort, cPort, _serverSeq, _clientSeq, 17, [], false, 56);
            // Each FIN uses one sequence number, so the last ACK acknowledges _clientSeq after its
            // increment.
            _serverSeq++;
            builder.Wait(1);
            builder.Tcp(cMac, sMac, c, s, cPort, sPort, _clientSeq, _serverSeq, 17, [], false, 128);
            _clientSeq++;
            builder.Wait(22);
            builder.Tcp(sMac, cMac, s, c, sPort, cPort, _serverSeq, _clientSeq, 16, [], false, 56);
        }
    }
}
