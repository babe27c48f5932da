/*
 * Lists the network adapters that can be captured on and reports whether Npcap is installed and
 * which version it is. Both of those checks look only at wpcap.dll in the Npcap folder under the
 * system directory. GetInterfaces reads the adapters from the operating system and keeps those
 * that are up and not loopback. For each one it works out an IPv4 address, whether it has a
 * gateway, a kind label and a virtual flag. It then adds one fixed Npcap loopback entry and sorts
 * the list so the likeliest capture targets come first.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetLens.Capture;

/// <summary>Ett nätverksgränssnitt som går att fånga paket på.</summary>
public sealed record CaptureInterface(
    string DeviceName,
    string Name,
    string Description,
    string Address,
    bool HasGateway,
    bool IsVirtual,
    string Kind)
{
    /// <summary>
    /// With an empty Address only the description is shown; otherwise the result is the address, a
    /// spaced dot separator and the description.
    /// </summary>
    public string Subtitle => string.IsNullOrEmpty(Address) ? Description : Address + "  ·  " + Description;
}

public static class NpcapInfo
{
    public const string DownloadUrl = "https://npcap.com/#download";

    /// <summary>
    /// Device name of the single loopback entry that GetInterfaces always appends; unlike the other
    /// entries it is not built from an adapter Id.
    /// </summary>
    public const string LoopbackDevice = @"\Device\NPF_Loopback";

    private static string WpcapPath =>
        Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll");

    /// <summary>
    /// Only checks that the file exists, not that it can be loaded.
    /// </summary>
    public static bool IsInstalled => File.Exists(WpcapPath);

    /// <summary>Installerad Npcap-version, till exempel <c>1.80</c>. Tom sträng om den inte kan läsas.</summary>
    public static string Version
    {
        get
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(WpcapPath);
                // Uses ProductVersion, falling back to FileVersion, and keeps only the text before
                // the first space or comma, so "X.Y (extra)" becomes "X.Y"; if both are null,
                // Split on "" yields an empty string.
                return (info.ProductVersion ?? info.FileVersion ?? "").Split(' ', ',')[0];
            }
            catch
            {
                return "";
            }
        }
    }

    public static List<CaptureInterface> GetInterfaces()
    {
        var list = new List<CaptureInterface>();

        NetworkInterface[] adapters;
        // If enumeration fails the list still holds the loopback entry.
        try
        {
            adapters = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            adapters = [];
        }

        foreach (var iface in adapters)
        {
            // Operating-system loopback adapters are skipped because the Npcap loopback entry is
            // added separately below.
            if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (iface.OperationalStatus != OperationalStatus.Up) continue;

            string address = "";
            bool hasGateway = false;
            // If reading IP properties fails, the adapter is still listed, with an empty address
            // and no gateway.
            try
            {
                var props = iface.GetIPProperties();
                // Only the first IPv4 unicast address is kept; IPv6 addresses are ignored.
                address = props.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .FirstOrDefault() ?? "";

                // A gateway counts only if it is IPv4 and not 0.0.0.0.
                hasGateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            }
            catch
            {
            }

            string kind = iface.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.GigabitEthernet => "Kabel",
                NetworkInterfaceType.Ppp => "VPN",
                _ => "Annat"
            };

            // PPP adapters are always virtual but keep the "VPN" label; other adapters whose
            // description matches a hint are relabelled "Virtuellt".
            bool isVirtual = IsVirtualAdapter(iface.Description) || kind == "VPN";
            if (isVirtual && kind != "VPN") kind = "Virtuellt";

            list.Add(new CaptureInterface(
                DeviceName: @"\Device\NPF_" + iface.Id,
                Name: iface.Name,
                Description: iface.Description,
                Address: address,
                HasGateway: hasGateway,
                IsVirtual: isVirtual,
                Kind: kind));
        }

        list.Add(new CaptureInterface(
            DeviceName: LoopbackDevice,
            Name: "Loopback",
            Description: "Trafik inom datorn (127.0.0.1)",
            Address: "127.0.0.1",
            HasGateway: false,
            IsVirtual: true,
            Kind: "Loopback"));

        // Adapters with a gateway come first, then non-virtual before virtual (false sorts before
        // true), then by name ignoring case; loopback has no gateway and is virtual, so it sorts
        // by name among those.
        return list
            .OrderByDescending(i => i.HasGateway)
            .ThenBy(i => i.IsVirtual)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lowercases the description and returns true if it contains any hint as a substring, so "Some
    /// Virtual Adapter" matches "virtual".
    /// </summary>
    private static bool IsVirtualAdapter(string description)
    {
        string[] hints =
        [
            "virtual", "hyper-v", "vmware", "virtualbox", "tap-", "wintun", "wireguard",
            "vpn", "tunnel", "bluetooth", "npcap loopback"
        ];
        var d = description.ToLowerInvariant();
        return hints.Any(d.Contains);
    }
}
