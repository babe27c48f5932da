namespace NetLens.Decoding;

/// <summary>The protocols found in a packet, one bit each, so that filters and statistics test them cheaply.</summary>
[System.Flags]
public enum ProtoFlags : long
{
    None = 0,
    Eth = 1L << 0,
    Vlan = 1L << 1,
    Arp = 1L << 2,
    IPv4 = 1L << 3,
    IPv6 = 1L << 4,
    Icmp = 1L << 5,
    Icmp6 = 1L << 6,
    Igmp = 1L << 7,
    Tcp = 1L << 8,
    Udp = 1L << 9,
    Dns = 1L << 10,
    Mdns = 1L << 11,
    Llmnr = 1L << 12,
    Dhcp = 1L << 13,
    Dhcp6 = 1L << 14,
    Http = 1L << 15,
    Tls = 1L << 16,
    Quic = 1L << 17,
    Ntp = 1L << 18,
    Ssdp = 1L << 19,
    NetBios = 1L << 20,
    Stun = 1L << 21,
    WireGuard = 1L << 22,
    Eapol = 1L << 23,
    Lldp = 1L << 24,
    Broadcast = 1L << 25,
    Multicast = 1L << 26,
}

/// <summary>What kind of packet a row is; the packet list colours rows by it.</summary>
public enum PacketCategory { Other, Error, Broadcast, Arp, TcpHandshake, Tcp, Udp, Icmp, Dns, Http, Tls }
