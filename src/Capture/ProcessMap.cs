using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using NetLens.Decoding;

namespace NetLens.Capture;

/// <summary>Vilken process ett paket tillhör. Bygger på IP Helper API:ets TCP/UDP-tabeller
/// (port → PID, uppdateras kontinuerligt) och matchar fångade pakets portar mot dem.</summary>
public sealed record ProcessInfo(int Pid, string Name, string Title, string? Path);

/// <summary>
/// Tags packets with the local process that owns their connection. The port table is rebuilt every
/// 500 ms and swapped in whole. Resolved connections are cached per flow, so later packets need no
/// lookup.
/// </summary>
public sealed class ProcessMap : IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Refresh replaces this table and never edits it. It is read and swapped under _lock.
    /// </summary>
    private Dictionary<(bool Tcp, int Port), int> _ports = [];
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, ProcessInfo> _byPid = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<
        (bool Tcp, IPAddress Local, int LocalPort, IPAddress Peer, int PeerPort), ProcessInfo> _flows = new();
    private HashSet<IPAddress> _local = new();
    private long _lastRefreshTicks;
    private Timer? _timer;
    private const int AF_INET = 2, AF_INET6 = 23, TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    public void Start()
    {
        RefreshLocalAddresses();
        Refresh();
        // Exceptions are swallowed so one failed read does not stop the timer. The first tick
        // comes 500 ms after the direct Refresh above.
        _timer = new Timer(_ =>
        {
            try { Refresh(); }
            catch { /* nästa varv försöker igen */ }
        }, null, 500, 500);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Sätter process på ett paket om det har någon av datorns egna adresser
    /// (och då vart det riktar sig). Hela anslutningen cachas; nytt uppslag bara för en okänd
    /// anslutning, med en extra uppdatering av tabellerna om porten inte hittades</summary>
    public void Assign(PacketRecord p)
    {
        // A negative source port means the packet has no ports, so there is nothing to match
        // against the tables.
        if (p.SrcPort < 0 || p.SrcIp is null || p.DstIp is null)
            return;
        bool tcp = p.Has(ProtoFlags.Tcp);
        bool srcLocal = IsLocal(p.SrcIp), dstLocal = IsLocal(p.DstIp);
        if (!srcLocal && !dstLocal) return;            // ingen egen adress inblandad
        // This is set even when no process is found below.
        p.FromThisPc = srcLocal;
        // nyckeln har alltid den lokala sidan först, så båda riktningarna delar post
        (bool Tcp, IPAddress Local, int LocalPort, IPAddress Peer, int PeerPort) key = srcLocal
            ? (tcp, p.SrcIp, p.SrcPort, p.DstIp, p.DstPort)
            : (tcp, p.DstIp, p.DstPort, p.SrcIp, p.SrcPort);
        if (!_flows.TryGetValue(key, out var info))
        {
            info = Find(tcp, srcLocal ? p.SrcPort : p.DstPort);
            if (info is null && srcLocal && dstLocal)  // båda sidor lokala: prova mottagarens port
                info = Find(tcp, p.DstPort);
            // An on-demand refresh runs at most once per 100 ms after any refresh, timer ticks
            // included. A burst of unknown flows therefore cannot reread the tables for every
            // packet.
            if (info is null && System.Environment.TickCount64 - Interlocked.Read(ref _lastRefreshTicks) > 100)
            {
                Refresh();
                // After the refresh, only the local-side port is retried.
                info = Find(tcp, srcLocal ? p.SrcPort : p.DstPort);
            }
            if (info is null) return;
            // The whole cache is dropped at 200,000 flows, and live flows are looked up again.
            if (_flows.Count > 200_000) _flows.Clear();
            _flows[key] = info;
        }
        p.ProcessName = info.Name;
        p.ProcessTitle = info.Title;
        p.ProcessId = info.Pid;
    }

    /// <summary>Sant för loopback och för datorns egna adresser på alla nätverkskort</summary>
    public bool IsLocal(IPAddress ip) => IPAddress.IsLoopback(ip) || _local.Contains(ip);

    private ProcessInfo? Find(bool tcp, int port)
    {
        int pid;
        // The lock covers only the table lookup. Describe may open the process and read its file,
        // so it runs outside the lock.
        lock (_lock)
        {
            if (!_ports.TryGetValue((tcp, port), out pid)) return null;
        }
        return Info(pid);
    }

    /// <summary>
    /// Each PID is described once and then served from the cache until Refresh finds it without ports.
    /// </summary>
    private ProcessInfo Info(int pid) => _byPid.GetOrAdd(pid, Describe);

    /// <summary>Samlar datorns egna unicast-adresser från alla nätverkskort</summary>
    private void RefreshLocalAddresses()
    {
        // The set is built aside and swapped in, so IsLocal never sees a half-filled set.
        var set = new HashSet<IPAddress>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation? uni in nic.GetIPProperties().UnicastAddresses)
                    set.Add(NetLens.Devices.DeviceRegistry.WithoutScope(uni.Address));
        }
        catch { /* utan egna adresser räknas bara loopback som lokal */ }
        _local = set;
    }

    private void Refresh()
    {
        // The time is stamped before reading, so concurrent Assign calls see a fresh time and skip
        // their own refresh.
        Interlocked.Exchange(ref _lastRefreshTicks, System.Environment.TickCount64);
        var map = new Dictionary<(bool, int), int>();
        ReadTable(map, true, AF_INET);
        ReadTable(map, true, AF_INET6);
        ReadTable(map, false, AF_INET);
        ReadTable(map, false, AF_INET6);
        lock (_lock) _ports = map;
        // A PID that owns no port any more may be given to another program, so it is described anew.
        foreach (var pid in _byPid.Keys.Except(map.Values)) _byPid.TryRemove(pid, out _);
    }

    /// <summary>Läser en av IP Helpers tabeller. Radens struktur skiljer sig per familj och typ.</summary>
    private static void ReadTable(Dictionary<(bool, int), int> map, bool tcp, int family)
    {
        // With a null buffer, this call only reports the size needed.
        int size = 0;
        uint r = tcp ? GetExtendedTcpTable(0, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0)
                     : GetExtendedUdpTable(0, ref size, false, family, UDP_TABLE_OWNER_PID, 0);
        // If no size is reported, this table is left out of the map.
        if (size <= 0) return;
        // Up to three tries are made. If the table keeps outgrowing the buffer, it is left out.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // The extra space allows for connections opened between the size query and the read.
            size += 4096;
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                r = tcp ? GetExtendedTcpTable(buf, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0)
                        : GetExtendedUdpTable(buf, ref size, false, family, UDP_TABLE_OWNER_PID, 0);
                if (r == 122) continue;                // bufferten för liten, ny storlek i size
                if (r != 0) break;
                int count = Marshal.ReadInt32(buf);
                // portarna ligger i nätverksordning i de två lägsta byten
                int rowSize, portOffset, pidOffset;
                // These are the offsets of the local port and the owning PID in the owner-PID row
                // structs. IPv6 rows are longer because of the 16-byte addresses and scope ids.
                if (tcp) (rowSize, portOffset, pidOffset) = family == AF_INET ? (24, 8, 20) : (56, 20, 52);
                else (rowSize, portOffset, pidOffset) = family == AF_INET ? (12, 4, 8) : (28, 20, 24);
                for (int i = 0; i < count; i++)
                {
                    // Rows start after the 4-byte entry count.
                    nint row = buf + 4 + i * rowSize;
                    int port = Marshal.ReadInt32(row + portOffset);
                    // This swaps the two low bytes. For example, bytes 01 BB are read as 0xBB01
                    // and become 0x01BB = 443.
                    port = ((port & 0xff) << 8) | ((port >> 8) & 0xff);
                    int pid = Marshal.ReadInt32(row + pidOffset);
                    // The map is keyed by protocol and port only, so the first row wins. IPv4 wins
                    // over IPv6 for the same protocol, and the first of several rows sharing a
                    // local port wins.
                    if (port > 0) map.TryAdd((tcp, port), pid);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            break;
        }
    }

    /// <summary>Namn och titel på en process. Titeln hämtas ur programfilen (versionsinformationen,
    /// "Kortbeskrivning" i egenskapsdialogen), aldrig ur det namn programmet då råkar ha satt åt sig
    /// själv. svchost.exe är ett enda värdskal för en mängd tjänster och titeln heter då bara "Windows-tjänst"</summary>
    private static ProcessInfo Describe(int pid)
    {
        // PIDs 0 and 4 get fixed entries without the process being opened.
        if (pid == 0) return new ProcessInfo(0, "inaktiv", "Windows (inaktiv process)", null);
        if (pid == 4) return new ProcessInfo(4, "System", "Windows (System)", null);
        string? path = ImagePath(pid);
        string name = path is not null ? Path.GetFileNameWithoutExtension(path) : "";
        // With no readable path, the process name is used, and failing that the bare PID.
        if (name.Length == 0)
        {
            try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
            catch { name = $"PID {pid}"; }
        }
        string title = name;
        if (name.Equals("svchost", StringComparison.OrdinalIgnoreCase)) title = "Windows-tjänst";
        else if (path is not null)
        {
            try
            {
                string? desc = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
                // A blank description, or one longer than 40 characters, leaves the name as the
                // title.
                if (!string.IsNullOrEmpty(desc) && desc.Length <= 40) title = desc;
            }
            catch { /* filen kan vara borta */ }
        }
        // The last process described under a given name sets its path.
        if (path is not null) PathByName[name] = path;
        return new ProcessInfo(pid, name, title, path);
    }

    /// <summary>Senast kända sökväg per processnamn, fylls i när en process beskrivs</summary>
    public static System.Collections.Concurrent.ConcurrentDictionary<string, string> PathByName { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    private static string? ImagePath(int pid)
    {
        nint h = OpenProcess(0x1000 /* QUERY_LIMITED */, false, pid);
        if (h == 0) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // On input this holds the capacity in characters. On output it holds the characters
            // written, which ToString uses to cut the buffer.
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
