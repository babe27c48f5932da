using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetLens.Decoding;
using NetLens.Services;

namespace NetLens.Devices;

/// <summary>
/// What the traffic tells about the devices of the local network (by MAC address) and the names
/// of remote addresses (from DNS answers). Learn runs on the capture's reader thread while the
/// pages read, so everything learned is guarded by one lock.
/// </summary>
public sealed class DeviceRegistry(SharedNames names)
{
    /// <summary>What is known of one device; changed only under the registry's lock.</summary>
    private sealed class Device(string mac)
    {
        public string Mac { get; } = mac;
        public long Packets { get; set; }
        public long Bytes { get; set; }
        public DateTime LastSeen { get; set; }
        public List<IPAddress> Ips { get; } = [];
        public string? Name { get; set; }
        public string NameSource { get; set; } = "";
        /// <summary>Null until EnrichAsync has found it.</summary>
        public string? Vendor { get; set; }
        public string? VendorClass { get; set; }
        public string? SsdpServer { get; set; }
        /// <summary>Has sent packets from addresses outside the LAN, which only a router does.</summary>
        public bool Routes { get; set; }
        public bool ReverseTried { get; set; }
    }

    /// <summary>This PC's addresses, MAC addresses, subnets and gateways; replaced whole.</summary>
    private sealed record LocalNetwork(HashSet<IPAddress> Ips, HashSet<string> Macs, List<(IPAddress Address, int Bits)> Subnets, HashSet<IPAddress> Gateways);

    private const string UserNameSource = "Eget namn";

    private readonly object _lock = new();
    private readonly Dictionary<string, Device> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<IPAddress, Device> _byIp = [];
    private readonly Dictionary<IPAddress, string> _dnsNames = [];
    private LocalNetwork? _local;

    /// <summary>Read on first use, so that a file opened before any capture is judged too.</summary>
    private LocalNetwork Local => _local ?? RefreshLocalNetworkCore();

    /// <summary>The address without an IPv6 scope id, so that adapter addresses compare equal to packet addresses.</summary>
    public static IPAddress WithoutScope(IPAddress ip) =>
        ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0 ? new IPAddress(ip.GetAddressBytes()) : ip;

    public void RefreshLocalNetwork() => RefreshLocalNetworkCore();

    private LocalNetwork RefreshLocalNetworkCore()
    {
        var local = new LocalNetwork([], new(StringComparer.OrdinalIgnoreCase), [], []);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                local.Macs.Add(QuickDecoder.Mac(nic.GetPhysicalAddress().GetAddressBytes()));
                var properties = nic.GetIPProperties();
                foreach (var unicast in properties.UnicastAddresses)
                {
                    var address = WithoutScope(unicast.Address);
                    local.Ips.Add(address);
                    local.Subnets.Add((address, unicast.PrefixLength));
                }
                foreach (var gateway in properties.GatewayAddresses) local.Gateways.Add(WithoutScope(gateway.Address));
            }
        }
        catch { /* without them only private and link-local addresses count as the LAN */ }
        _local = local;
        return local;
    }

    /// <summary>True for this PC's subnets and for private and link-local addresses, which never come from the internet.</summary>
    public bool IsLan(IPAddress ip)
    {
        var local = Local;
        if (local.Ips.Contains(ip) || local.Subnets.Any(s => InSubnet(ip, s.Address, s.Bits))) return true;
        if (ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal) return true;
        var b = ip.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }

    private static bool InSubnet(IPAddress ip, IPAddress network, int bits)
    {
        if (ip.AddressFamily != network.AddressFamily) return false;
        byte[] a = ip.GetAddressBytes(), n = network.GetAddressBytes();
        for (int i = 0; i < a.Length && bits > 0; i++, bits -= 8)
        {
            int mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
            if ((a[i] & mask) != (n[i] & mask)) return false;
        }
        return true;
    }

    /// <summary>Learns from one packet: its devices, their addresses and names, and DNS answers.</summary>
    public void Learn(PacketRecord p)
    {
        lock (_lock)
        {
            var time = p.TimestampUtc.ToLocalTime();
            Device? sender = IsDevice(p.SrcMac) ? Get(p.SrcMac, time) : null;
            if (sender is not null)
            {
                sender.Packets++;
                sender.Bytes += p.OriginalLength;
                sender.LastSeen = time;
                // A packet from the internet carries the router's MAC, so only LAN addresses are the sender's own.
                if (p.SrcIp is { } ip) { if (IsLan(ip)) AddIp(sender, ip); else if (!IsUnspecified(ip)) sender.Routes = true; }
                if (p.ArpSenderIp is { } arpIp) AddIp(sender, arpIp);
                if (p.SsdpServer is { Length: > 0 } server) sender.SsdpServer = server;
            }
            if (IsDevice(p.DstMac) && _devices.TryGetValue(p.DstMac, out var receiver))
            {
                receiver.Packets++;
                receiver.Bytes += p.OriginalLength;
            }

            if (p.DhcpClientMac is { } clientMac && IsDevice(clientMac))
            {
                var client = Get(clientMac, time);
                if (p.DhcpAssignedIp is { } assigned) AddIp(client, assigned);
                if (p.DhcpHostName is { Length: > 0 } host) SetName(client, host, "DHCP");
                // The vendor class of a server's reply is the server's own.
                if (p.DhcpVendorClass is { Length: > 0 } vendorClass && client == sender) client.VendorClass = vendorClass;
            }

            if (p.DnsIsResponse && p.DnsAnswers is { } answers)
            {
                foreach (var (name, address) in answers)
                {
                    if (address is null) continue;
                    if (p.Has(ProtoFlags.Mdns))
                    {
                        // A device answers for itself: "Brother-HL-L2350.local is 192.168.1.40".
                        if (sender is null || !name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) continue;
                        SetName(sender, name[..^6], "mDNS");
                        AddIp(sender, address);
                    }
                    else if (!p.Has(ProtoFlags.Llmnr))
                    {
                        // Kept bounded like the analysis' DNS log.
                        if (_dnsNames.Count >= 100_000) _dnsNames.Clear();
                        _dnsNames[address] = name;
                    }
                }
            }
        }
    }

    /// <summary>A unicast MAC address in the 17-character colon form; group addresses aren't devices.</summary>
    private static bool IsDevice(string? mac) =>
        mac is { Length: 17 } && mac != "00:00:00:00:00:00" && (Convert.ToByte(mac[..2], 16) & 0x01) == 0;

    /// <summary>The locally administered bit: a private (random) MAC address, which has no vendor.</summary>
    private static bool IsRandomMac(string mac) => (Convert.ToByte(mac[..2], 16) & 0x02) != 0;

    /// <summary>0.0.0.0 or "::": a device that has no address yet (DHCP, IPv6 duplicate address detection).</summary>
    private static bool IsUnspecified(IPAddress ip) => ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);

    private Device Get(string mac, DateTime time)
    {
        if (!_devices.TryGetValue(mac, out var device))
            _devices[mac] = device = new Device(mac.ToLowerInvariant()) { LastSeen = time };
        return device;
    }

    private void AddIp(Device device, IPAddress ip)
    {
        if (IsUnspecified(ip)) return;
        // An address given to another device now leaves the one that had it.
        if (_byIp.TryGetValue(ip, out var before) && before != device) before.Ips.Remove(ip);
        _byIp[ip] = device;
        if (!device.Ips.Contains(ip)) device.Ips.Add(ip);
    }

    private static void SetName(Device device, string name, string source)
    {
        device.Name = name;
        device.NameSource = source;
    }

    /// <summary>
    /// The user's name, else the learned name, else the name the computer looked up with DNS;
    /// null when nothing is known.
    /// </summary>
    public string? NameFor(IPAddress? ip, string? mac = null)
    {
        lock (_lock)
        {
            // The MAC only tells whose the address is on the LAN; from the internet it is the router's.
            string? ownMac = ip is not null && _byIp.TryGetValue(ip, out var device) ? device.Mac
                : ip is null || IsLan(ip) ? mac : null;
            if (ownMac is not null && (names.Get(ownMac) ?? _devices.GetValueOrDefault(ownMac)?.Name) is { } name) return name;
            return ip is not null ? _dnsNames.GetValueOrDefault(ip) : null;
        }
    }

    /// <summary>Forgets what was learned; the user's names stay.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _devices.Clear();
            _byIp.Clear();
            _dnsNames.Clear();
        }
    }

    /// <summary>A copy of every device for the Devices page.</summary>
    public List<DeviceInfo> Snapshot()
    {
        var local = Local;
        lock (_lock)
        {
            return _devices.Values.Select(d =>
            {
                bool isSelf = local.Macs.Contains(d.Mac) || d.Ips.Any(local.Ips.Contains);
                bool isRouter = d.Routes || d.Ips.Any(local.Gateways.Contains);
                var userName = names.Get(d.Mac);
                var vendor = d.Vendor ?? "";
                var (name, source) = userName is not null ? (userName, UserNameSource)
                    : d.Name is not null ? (d.Name, d.NameSource)
                    : vendor.Length > 0 ? (vendor, "Tillverkare")
                    : ("Okänd enhet", "");
                return new DeviceInfo(d.Mac, name, source, string.Join(", ", d.Ips), vendor, Kind(d, isSelf, isRouter),
                    isSelf, isRouter, IsRandomMac(d.Mac), userName is not null, d.Packets, d.Bytes, d.LastSeen, d.Ips.ToList());
            }).ToList();
        }
    }

    /// <summary>What the device is, from what its packets tell.</summary>
    private static string Kind(Device d, bool isSelf, bool isRouter) =>
        isSelf ? "Den här datorn"
        : isRouter ? "Router"
        : d.VendorClass?.StartsWith("MSFT", StringComparison.OrdinalIgnoreCase) == true ? "Windows-dator"
        : d.VendorClass?.StartsWith("android", StringComparison.OrdinalIgnoreCase) == true ? "Android-enhet"
        : d.VendorClass?.StartsWith("dhcpcd", StringComparison.OrdinalIgnoreCase) == true ? "Linux-enhet"
        : d.SsdpServer is not null ? "UPnP-enhet · " + d.SsdpServer
        : d.VendorClass is not null ? "Enhet · " + d.VendorClass
        : "Okänd typ";

    /// <summary>
    /// Vendors from the built-in list first, then online for the rest (when the setting allows);
    /// then names by reverse DNS for LAN devices that have none.
    /// </summary>
    public async Task EnrichAsync(CancellationToken ct)
    {
        List<Device> unknown;
        lock (_lock) unknown = _devices.Values.Where(d => d.Vendor is null && !IsRandomMac(d.Mac)).ToList();
        foreach (var d in unknown)
            if (OuiDatabase.Lookup(d.Mac) is { } vendor) lock (_lock) d.Vendor = vendor;
        foreach (var d in unknown.Where(d => d.Vendor is null))
            if (await VendorService.LookupAsync(d.Mac, AppSettings.Current.OnlineVendorLookup, ct) is { } vendor) lock (_lock) d.Vendor = vendor;

        List<(Device Device, IPAddress Ip)> nameless;
        lock (_lock)
        {
            nameless = _devices.Values
                .Where(d => d.Name is null && !d.ReverseTried && d.Ips.Count > 0 && names.Get(d.Mac) is null)
                .Select(d => (d, d.Ips.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork) ?? d.Ips[0]))
                .ToList();
            foreach (var (d, _) in nameless) d.ReverseTried = true;
        }
        foreach (var (d, ip) in nameless)
        {
            string? host = null;
            try { host = (await Dns.GetHostEntryAsync(ip.ToString(), ct)).HostName; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* no reverse name */ }
            if (host is { Length: > 0 } && host != ip.ToString())
                lock (_lock) if (d.Name is null) SetName(d, host, "Omvänd DNS");
        }
    }

    /// <summary>Keeps the user's name for the device in the shared file; an empty name removes it.</summary>
    public void Rename(string mac, string name) => names.Set(mac, name);
}
