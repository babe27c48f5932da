/*
 * Builds DeviceRegistry instances from example captures and hand-made frames and checks how names,
 * kinds and addresses are learned. Names come from DHCP, mDNS and DNS, user renames are kept in
 * the SharedNames file, an outside edit of that file must be noticed, and vendors are looked up by
 * MAC prefix.
 */
using System.Net;
using System.Text;
using NetLens.Capture;
using NetLens.Devices;
using NetLens.Learning;

namespace NetLens.Tests;

public class DevicesTests
{
    private const string PhoneMac = "6a:11:22:33:44:55";
    private const string RouterMac = "04:42:1a:aa:bb:cc";

    /// <summary>
    /// Each call starts a fresh registry over a new SharedNames and learns the packets in capture
    /// order.
    /// </summary>
    private static DeviceRegistry Learned(List<RawPacket> raw)
    {
        var devices = new DeviceRegistry(new SharedNames());
        foreach (var p in TestPackets.Decode(raw)) devices.Learn(p);
        return devices;
    }

    [Fact]
    public void DhcpExampleNamesThePhoneAndItsAddress()
    {
        var devices = Learned(ExamplePackets.Build("dhcp"));

        Assert.Equal("Elevens-iPhone", devices.NameFor(IPAddress.Parse("192.168.1.34")));
        var phone = devices.Snapshot().Single(d => d.Mac == PhoneMac);
        Assert.Equal(("Elevens-iPhone", "DHCP", true), (phone.Name, phone.NameSource, phone.IsRandomMac));
        Assert.Contains(IPAddress.Parse("192.168.1.34"), phone.Ips);
    }

    [Fact]
    public void MdnsAnswerNamesTheDeviceThatSentIt()
    {
        byte[] mac = [0x30, 0x05, 0x5c, 0x11, 0x22, 0x33];
        var devices = Learned([new RawPacket(DateTime.UtcNow, 1, MdnsAnswer(mac, "Skrivaren.local", IPAddress.Parse("192.168.1.40")), 0)]);

        Assert.Equal("Skrivaren", devices.NameFor(IPAddress.Parse("192.168.1.40")));
        Assert.Equal("mDNS", devices.Snapshot().Single().NameSource);
    }

    [Fact]
    public void RemoteAddressIsNamedFromDnsNotAfterTheRouter()
    {
        var devices = Learned(ExamplePackets.Build("tls"));
        var remote = IPAddress.Parse("142.250.74.110");

        // The server's packets carry the router's MAC address.
        Assert.Equal("www.youtube.com", devices.NameFor(remote, RouterMac));
        // The router is recognised by kind, but it must not collect the remote server's address,
        // even though that address arrives under the router's MAC.
        var router = devices.Snapshot().Single(d => d.Mac == RouterMac);
        Assert.Equal("Router", router.Kind);
        Assert.DoesNotContain(remote, router.Ips);
        Assert.Null(devices.NameFor(IPAddress.Parse("198.51.100.7")));
    }

    [Fact]
    public void RenameIsKeptInTheSharedFileAndWinsOverTheLearnedName()
    {
        var devices = Learned(ExamplePackets.Build("dhcp"));
        var phoneIp = IPAddress.Parse("192.168.1.34");

        devices.Rename(PhoneMac, "Elins mobil");
        Assert.Equal("Elins mobil", devices.NameFor(phoneIp));
        // The shared file keys names by MAC in upper case with dashes, 6A-11-22-33-44-55 here.
        Assert.Equal("Elins mobil", new SharedNames().Get(PhoneMac.ToUpperInvariant().Replace(':', '-')));
        Assert.True(devices.Snapshot().Single(d => d.Mac == PhoneMac).HasUserName);

        // An empty rename clears the user's name, so the DHCP name shows again.
        devices.Rename(PhoneMac, "");
        Assert.Equal("Elevens-iPhone", devices.NameFor(phoneIp));
    }

    [Fact]
    public void AnotherProgramsWriteRaisesChanged()
    {
        var names = new SharedNames();
        using var changed = new ManualResetEventSlim();
        names.Changed += changed.Set;

        // The file is written directly, not through SharedNames, and Changed must still fire
        // within ten seconds.
        File.WriteAllText(SharedNames.FilePath, """{ "AA-BB-CC-00-00-01": "NAS" }""");

        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        // The key is stored as AA-BB-…, yet Get is expected to find it from the lower-case form
        // with colons.
        Assert.Equal("NAS", names.Get("aa:bb:cc:00:00:01"));
    }

    [Fact]
    public void DeviceCheckingItsNewIpv6AddressIsNoRouter()
    {
        // Duplicate address detection: a neighbour solicitation from the unspecified address "::".
        byte[] frame = [0x33, 0x33, 0xff, 0, 0, 1, 0x30, 0x05, 0x5c, 0x11, 0x22, 0x33, 0x86, 0xdd,
            0x60, 0, 0, 0, 0, 24, 58, 255, .. new byte[16], .. IPAddress.Parse("ff02::1:ff00:1").GetAddressBytes(),
            135, 0, 0, 0, 0, 0, 0, 0, .. IPAddress.Parse("fe80::1").GetAddressBytes()];

        var device = Learned([new RawPacket(DateTime.UtcNow, 1, frame, frame.Length)]).Snapshot().Single();

        // A sender using the unspecified source address must not be taken for a router.
        Assert.False(device.IsRouter);
    }

    [Fact]
    public void VendorComesFromTheBuiltInList() =>
        Assert.Equal("ASUSTek COMPUTER INC.", OuiDatabase.Lookup(RouterMac));

    /// <summary>An mDNS response to 224.0.0.251 with one A record, as a device announces itself.</summary>
    private static byte[] MdnsAnswer(byte[] mac, string name, IPAddress address)
    {
        // Each label gets a length prefix, as DNS encodes names: Skrivaren.local becomes 9,
        // Skrivaren, 5, local.
        List<byte> dns = [0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0];
        foreach (var label in name.Split('.')) { dns.Add((byte)label.Length); dns.AddRange(Encoding.ASCII.GetBytes(label)); }
        dns.AddRange([0, 0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, .. address.GetAddressBytes()]);
        // The UDP length adds an 8-byte header to the DNS bytes, and the IP length adds a 20-byte
        // header: for Skrivaren.local the DNS bytes are 12 + 16 + 11 + 4 = 43, giving 51 and 71.
        int udpLength = 8 + dns.Count, ipLength = 20 + udpLength;
        // The IPv4 source is the announced address itself, and both lengths are written high byte
        // first.
        return [1, 0, 0x5e, 0, 0, 0xfb, .. mac, 8, 0,
            0x45, 0, (byte)(ipLength >> 8), (byte)ipLength, 0, 0, 0, 0, 255, 17, 0, 0, .. address.GetAddressBytes(), 224, 0, 0, 251,
            0x14, 0xe9, 0x14, 0xe9, (byte)(udpLength >> 8), (byte)udpLength, 0, 0, .. dns];
    }
}
