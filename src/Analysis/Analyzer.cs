/*
 * Each captured PacketRecord goes through Add. Add updates per-second packet and byte series and
 * per-protocol and per-sender totals, then passes the packet to conversation tracking, DNS
 * query/response pairing, warning checks and new-device detection, in that order. All state lives
 * in instance collections that grow with the capture and are capped at fixed sizes. Reset clears
 * them and re-reads the local network configuration that the warning checks compare against.
 * Warnings are deduplicated by a string key, and known MAC addresses persist in a JSON file across
 * captures.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using NetLens.Decoding;
using NetLens.Devices;

namespace NetLens.Analysis;

/// <summary>
/// Analyzes every packet as it comes in and builds up overviews: traffic per second, which
/// senders/conversations/DNS lookups there are, and automatic warnings about things like
/// ARP spoofing, port scans, DNS servers other than the configured ones and cleartext logins.
/// </summary>
public sealed class Analyzer
{
    /// <summary>Never keeps a per-second bucket beyond this (6 hours); memory stays bounded.</summary>
    private const int MaxSeconds = 6 * 3600;

    /// <summary>
    /// Timestamp of the first packet since Reset; the per-second indexes count from it, and it is
    /// null until the first Add.
    /// </summary>
    public DateTime? FirstTime { get; private set; }

    public event Action? WarningsChanged;

    /// <summary>
    /// RefreshNetworkInfo is only called here, so the DNS-server and gateway checks have empty sets
    /// until Reset has run once. The set of known MAC addresses is not cleared, because it belongs
    /// to all captures.
    /// </summary>
    public void Reset()
    {
        FirstTime = null;
        PacketsPerSecond.Clear();
        BytesPerSecond.Clear();
        ByProtocol.Clear();
        BySender.Clear();
        Conversations.Clear();
        DnsLog.Clear();
        _pendingDns.Clear();
        Warnings.Clear();
        _arp.Clear();
        _arpReplies.Clear();
        _syns.Clear();
        _tcpFlows.Clear();
        _seenDnsServers.Clear();
        RefreshNetworkInfo();
        WarningsChanged?.Invoke();
    }

    public void Add(PacketRecord p)
    {
        FirstTime ??= p.TimestampUtc;
        // A packet stamped earlier than the first one is clamped to second 0. Example: first
        // packet at 12:00:00.0 and this one at 12:00:02.7 gives index 2.
        var sec = (int)Math.Max(0, (p.TimestampUtc - FirstTime.Value).TotalSeconds);
        // Packets at or past 21600 seconds get no bucket but still count in the totals below.
        if (sec < MaxSeconds)
        {
            // Pads both lists together so they stay the same length; seconds with no traffic stay
            // 0.
            while (PacketsPerSecond.Count <= sec) { PacketsPerSecond.Add(0); BytesPerSecond.Add(0); }
            PacketsPerSecond[sec]++;
            BytesPerSecond[sec] += p.OriginalLength;
        }

        var proto = p.Protocol.Length > 0 ? p.Protocol : "Övrigt";
        // A missing key leaves the default (0, 0) tuple, so the first packet of a protocol stores
        // (1, its length).
        ByProtocol.TryGetValue(proto, out var pp);
        ByProtocol[proto] = (pp.Packets + 1, pp.Bytes + p.OriginalLength);

        // Packets without a source IP, such as ARP, count only per protocol.
        if (p.SrcIp is { } s)
        {
            BySender.TryGetValue(s, out var sv);
            BySender[s] = (sv.Packets + 1, sv.Bytes + p.OriginalLength);
        }

        AddConversation(p);
        AddDns(p);
        CheckWarnings(p);
        CheckNewDevice(p);
    }

    // ------------------------------------------------------------------ conversations

    private void AddConversation(PacketRecord p)
    {
        if (p.SrcIp == null || p.DstIp == null) return;
        // TCP is tested before UDP, then either ICMP flag; anything else is grouped as "IP".
        var proto = p.Has(ProtoFlags.Tcp) ? "TCP" : p.Has(ProtoFlags.Udp) ? "UDP" : p.Has(ProtoFlags.Icmp | ProtoFlags.Icmp6) ? "ICMP" : "IP";
        int sp = p.SrcPort, dp = p.DstPort;
        bool swap = Compare(p.SrcIp, sp, p.DstIp, dp) > 0;
        var key = swap ? (proto, p.DstIp, dp, p.SrcIp, sp) : (proto, p.SrcIp, sp, p.DstIp, dp);
        if (!Conversations.TryGetValue(key, out var c))
        {
            // Past the cap, new conversations are dropped, but existing ones keep updating.
            if (Conversations.Count > 200_000) return; // keeps memory controlled
            c = new Conversation { Protocol = proto, AddressA = key.Item2, PortA = key.Item3, AddressB = key.Item4, PortB = key.Item5, First = p.TimestampUtc };
            Conversations[key] = c;
        }
        c.Packets++;
        if (swap) c.BytesBtoA += p.OriginalLength; else c.BytesAtoB += p.OriginalLength;
        c.Last = p.TimestampUtc;
        // The first packet that carries a process title or name sets Program; later packets never
        // overwrite it.
        c.Program ??= p.ProcessTitle ?? p.ProcessName;
    }

    /// <summary>
    /// 4-byte IPv4 addresses sort before 16-byte IPv6 ones. Equal-length addresses compare byte by
    /// byte, and the port breaks a tie; identical endpoints return 0, so no swap.
    /// </summary>
    private static int Compare(IPAddress a, int pa, IPAddress b, int pb)
    {
        var ab = a.GetAddressBytes(); var bb = b.GetAddressBytes();
        if (ab.Length != bb.Length) return ab.Length.CompareTo(bb.Length);
        for (int i = 0; i < ab.Length; i++) if (ab[i] != bb[i]) return ab[i].CompareTo(bb[i]);
        return pa.CompareTo(pb);
    }

    // ------------------------------------------------------------------ DNS

    private void AddDns(PacketRecord p)
    {
        if (p.DnsId < 0 || p.DnsName == null || !p.Has(ProtoFlags.Dns)) return;
        if (p.Has(ProtoFlags.Mdns | ProtoFlags.Llmnr)) return; // neighbourhood chatter isn't a lookup the user made
        if (p.SrcIp == null || p.DstIp == null) return;

        // Queries create the lookup; responses can only complete one that is still pending.
        if (!p.DnsIsResponse)
        {
            var lookup = new DnsLookup
            {
                Time = p.TimestampUtc, Name = p.DnsName, Type = p.DnsQType ?? "",
                Client = p.SourceDisplay, Server = p.DstIp.ToString(), Number = p.Number,
                Program = p.ProcessTitle ?? p.ProcessName
            };
            // Only the log is capped here; pairing continues past the cap, so answers still fill
            // in lookups that never reached the log.
            if (DnsLog.Count < 100_000) DnsLog.Add(lookup);
            // Keyed by id, name and client address; the response is matched on its destination,
            // which is that client. A repeated query with the same key replaces the earlier entry,
            // and the earlier lookup keeps its default answer.
            _pendingDns[(p.DnsId, p.DnsName, p.SrcIp.ToString())] = lookup;
            // Above 20,000 open queries, all are dropped at once, and those lookups stay
            // unanswered.
            if (_pendingDns.Count > 20_000) { _pendingDns.Clear(); }
        }
        else if (_pendingDns.Remove((p.DnsId, p.DnsName, p.DstIp.ToString()), out var q))
        {
            q.ResponseMs = Math.Max(0, (p.TimestampUtc - q.Time).TotalMilliseconds);
            // Any non-zero response code marks the lookup as failed.
            q.Failed = p.DnsRcode != 0;
            // With answers, up to four distinct addresses are joined. The ellipsis is based on the
            // record count, so five records with two distinct addresses show both addresses plus "
            // …".
            q.Answer = p.DnsRcode switch
            {
                0 when p.DnsAnswers is { Count: > 0 } a => string.Join(", ", a.Select(x => x.Item2.ToString()).Distinct().Take(4))
                                                           + (a.Count > 4 ? " …" : ""),
                0 => "(svar utan adress, t.ex. CNAME)",
                3 => "Namnet finns inte",
                2 => "Serverfel",
                5 => "Nekad",
                var x => $"Fel (kod {x})"
            };
        }
    }

    // ------------------------------------------------------------------ warnings

    // which addresses belong to this computer and what Windows is using for DNS
    private HashSet<IPAddress> _configuredDns = new();
    private HashSet<IPAddress> _gateways = new();
    private HashSet<IPAddress> _localIps = new();

    /// <summary>
    /// Builds new sets and assigns all three at the end. If enumeration throws partway, whatever
    /// was collected so far is still used. Only interfaces that are up contribute.
    /// </summary>
    private void RefreshNetworkInfo()
    {
        var dns = new HashSet<IPAddress>(); var gws = new HashSet<IPAddress>(); var ips = new HashSet<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var ip = nic.GetIPProperties();
                foreach (var d in ip.DnsAddresses) dns.Add(DeviceRegistry.WithoutScope(d));
                foreach (var g in ip.GatewayAddresses) gws.Add(DeviceRegistry.WithoutScope(g.Address));
                foreach (var u in ip.UnicastAddresses) ips.Add(DeviceRegistry.WithoutScope(u.Address));
            }
        }
        catch { /* network info is only used for nicer warnings */ }
        _configuredDns = dns; _gateways = gws; _localIps = ips;
    }

    /// <summary>
    /// The first time a key is seen it creates a warning with Count 1 and raises WarningsChanged.
    /// Repeats only bump Count and Last, and keep the original title and text. Once 500 keys exist,
    /// new keys are ignored, but existing keys still count.
    /// </summary>
    private void Warn(string key, WarningLevel level, string title, string text, string filter, DateTime time)
    {
        if (Warnings.TryGetValue(key, out var w)) { w.Count++; w.Last = time; return; }
        if (Warnings.Count >= 500) return;
        Warnings[key] = new Warning { Key = key, Level = level, Title = title, Text = text, Filter = filter, First = time, Last = time };
        WarningsChanged?.Invoke();
    }

    /// <summary>
    /// The checks are independent, so one packet can add several warnings.
    /// </summary>
    private void CheckWarnings(PacketRecord p)
    {
        var time = p.TimestampUtc;

        // ---- IP ↔ MAC changes (ARP spoofing or a private MAC address) ----
        if (p.Has(ProtoFlags.Arp) && p.ArpSenderIp is { } arpIp && p.SrcMac is { } mac && !arpIp.Equals(IPAddress.Any))
        {
            // Remembers the last MAC per ARP sender IP, compared case-insensitively. A change to a
            // gateway address is raised at the more serious level.
            if (_arp.TryGetValue(arpIp, out var before) && !string.Equals(before, mac, StringComparison.OrdinalIgnoreCase))
            {
                bool gw = _gateways.Contains(arpIp);
                Warn("arp-byte:" + arpIp, gw ? WarningLevel.Allvarlig : WarningLevel.Varning,
                    (gw ? $"Routerns adress {arpIp} bytte MAC-adress" : $"{arpIp} bytte MAC-adress"),
                    $"{arpIp} svarade först från {before} och sedan från {mac}. Det kan vara helt normalt (en enhet som bytt nätverkskort, " +
                    "en mesh-nod eller en mobil med privat MAC-adress), men det är också så ARP-förfalskning ser ut: någon utger sig för att vara " +
                    (gw ? "routern för att få se all trafik. Kontrollera vilken enhet som har den nya MAC-adressen." : "en annan enhet."),
                    $"arp och eth.addr == {mac}", time);
            }
            // Updated after the comparison, so a device that flips between two MACs keeps counting
            // on the same key.
            _arp[arpIp] = mac;

            // many ARP replies from one device in a short time = the classic spoofing pattern
            if (p.Info.Contains(" finns på "))
            {
                // Replies are recognised by the " finns på " text in Info. Each MAC keeps a
                // 10-second sliding window of reply times, so the 31st reply within 10 s raises
                // the warning.
                if (!_arpReplies.TryGetValue(mac, out var q)) _arpReplies[mac] = q = new Queue<DateTime>();
                q.Enqueue(time);
                while (q.Count > 0 && (time - q.Peek()).TotalSeconds > 10) q.Dequeue();
                if (q.Count > 30)
                    Warn("arp-flod:" + mac, WarningLevel.Varning, "Många ARP-svar från " + mac,
                        "Enheten skickar ovanligt många ARP-svar (fler än 30 på tio sekunder). Det är vanligt vid ARP-förfalskning, men kan också komma från en felinställd enhet.",
                        $"arp och eth.src == {mac}", time);
            }
        }

        // ---- DNS outside the configured DNS servers ----
        if (p.Has(ProtoFlags.Dns) && !p.Has(ProtoFlags.Mdns | ProtoFlags.Llmnr) && !p.DnsIsResponse && p.DstIp is { } dns)
        {
            // Only queries sent from this computer's own addresses, with a known DNS
            // configuration, to a server that is neither configured nor a gateway. _seenDnsServers
            // lets each server trigger once per Reset, so its Count stays 1.
            if (p.SrcIp is { } me && _localIps.Contains(me) && _configuredDns.Count > 0 &&
                !_configuredDns.Contains(dns) && !_gateways.Contains(dns) && _seenDnsServers.Add(dns))
                Warn("dns-server:" + dns, WarningLevel.Info, $"DNS-frågor till {dns}",
                    $"Datorn frågar {dns} om namn, men Windows är inställt på {string.Join(", ", _configuredDns.Take(3))}. " +
                    "Det är normalt för program som har egen DNS (webbläsare med säker DNS, VPN-klienter), men kan också betyda att något styr om namnuppslagen.",
                    $"dns och ip.addr == {dns}", time);
        }

        // ---- cleartext logins ----
        if (p.Cleartext is { } proto)
        {
            // A packet without a destination IP uses "?", so all such logins of one protocol share
            // a key.
            var dst = p.DstIp?.ToString() ?? "?";
            Warn("klartext:" + proto + ":" + dst, WarningLevel.Allvarlig, $"Okrypterad inloggning ({proto}) till {p.DestinationDisplay}",
                $"Inloggningsuppgifter skickas i klartext med {proto}. Alla som kan se trafiken – i ett öppet Wi-Fi eller på vägen – kan läsa lösenordet. " +
                "Byt till en krypterad variant (HTTPS, SFTP, SSH, IMAPS) om det går, och byt lösenordet om det använts på ett osäkert nät.",
                $"ip.addr == {dst} och tcp", time);
        }

        // ---- port scan: many SYNs from one host in a short time ----
        if (p.Has(ProtoFlags.Tcp) && (p.TcpFlags & 0x12) == 0x02 && p.SrcIp is { } syn && p.DstIp is { } synTo)
        {
            // The mask keeps SYN and ACK and requires SYN alone, so only connection attempts
            // count. Each source keeps a queue of SYN times and a set of (address, port) targets.
            if (!_syns.TryGetValue(syn, out var q)) _syns[syn] = q = (new Queue<DateTime>(), new HashSet<(IPAddress, int)>());
            while (q.Q.Count > 0 && (time - q.Q.Peek()).TotalSeconds > 10) q.Q.Dequeue();
            // The target set is only emptied when the 10-second window has run empty before this
            // SYN or it passes 300, so it can hold targets older than the window.
            if (q.Q.Count == 0) q.To.Clear();
            q.Q.Enqueue(time);
            q.To.Add((synTo, p.DstPort));
            // Past 300 targets the set restarts from empty, and 40 new distinct targets are needed
            // before the next warning.
            if (q.To.Count > 300) q.To.Clear();
            // Needs at least 40 SYNs within 10 s and at least 40 distinct targets.
            if (q.To.Count >= 40 && q.Q.Count >= 40)
            {
                // A scan from one of this computer's own addresses is only informational.
                bool localScan = _localIps.Contains(syn);
                Warn("skanning:" + syn, localScan ? WarningLevel.Info : WarningLevel.Varning,
                    "Möjlig portskanning från " + p.SourceDisplay,
                    localScan
                        ? "Den här datorn försöker ansluta till många olika portar eller adresser på kort tid. Det är normalt om du kör ett skanningsverktyg (t.ex. NetInfo eller Nmap) eller en webbläsare med många flikar."
                        : "En enhet försöker ansluta till många olika portar på kort tid. Det kan vara en skanning – kontrollera vilken enhet det är.",
                    $"ip.src == {syn} och tcp.flaggor.syn och inte tcp.flaggor.ack", time);
            }
        }

        // ---- many retransmissions within one connection = loss / bad link / Wi-Fi trouble ----
        if (p.Has(ProtoFlags.Tcp) && p.TcpPayloadLen > 0 && p.SrcIp is { } ta && p.DstIp is { } tb)
        {
            // The key is per direction, not canonical, because sequence numbers belong to one
            // sender; only segments with payload count.
            var fk = (ta, p.SrcPort, tb, p.DstPort);
            _tcpFlows.TryGetValue(fk, out var f);
            uint endSeq = unchecked(p.TcpSeq + (uint)p.TcpPayloadLen);
            // The signed 32-bit difference survives sequence wrap. Example: Hi = 1000 and seq 500
            // + 500 bytes gives end 1000 and a difference of 0, so it is a retransmission. seq
            // 1000 + 100 gives 1100, which is new data and raises Hi. With Hi = 0xFFFFFFF0 and end
            // 0x10, the difference is +0x20, so it is new.
            bool retx = f.Segments > 0 && unchecked((int)(endSeq - f.Hi)) <= 0;
            var hi = (f.Segments == 0 || unchecked((int)(endSeq - f.Hi)) > 0) ? endSeq : f.Hi;
            f = (hi, f.Segments + 1, f.Retx + (retx ? 1 : 0));
            // Beyond 100,000 flows, new flows are not stored, so each of their segments looks like
            // the first and is never counted as a retransmission.
            if (_tcpFlows.Count < 100_000 || _tcpFlows.ContainsKey(fk)) _tcpFlows[fk] = f;

            // Needs at least 50 segments, at least 5 % retransmitted, and the current packet being
            // one. Example: 60 segments with 3 retransmissions gives 300 ≥ 300, so it warns.
            if (f.Segments >= 50 && f.Retx * 100 >= f.Segments * 5 && retx)
            {
                var pct = 100.0 * f.Retx / f.Segments;
                var warnKey = $"omsandning:{ta}:{p.SrcPort}:{tb}:{p.DstPort}";
                var warnText =
                    $"{pct:0.#} % av datat i anslutningen har skickats om ({f.Retx} av {f.Segments} segment). Paket tappas någonstans på vägen – " +
                    "vanliga orsaker är svag Wi-Fi-signal, en överbelastad länk eller ett felaktigt kablage. Det gör anslutningen långsammare.";
                Warn(warnKey, WarningLevel.Varning, $"Många omsändningar: {p.SourceDisplay} → {p.DestinationDisplay}",
                    warnText,
                    $"tcp och ip.addr == {ta} och ip.addr == {tb} och port == {p.SrcPort} och port == {p.DstPort}", time);
                // Warn keeps the first text of an existing warning, so the percentage is
                // overwritten here; the title is not.
                if (Warnings.TryGetValue(warnKey, out var w)) w.Text = warnText; // keep the numbers fresh while it grows
            }
        }
    }

    private void CheckNewDevice(PacketRecord p)
    {
        var mac = p.SrcMac;
        // Expects the 17-character colon-separated form; the first octet is parsed as hex.
        if (mac == null || mac.Length != 17) return;
        if ((Convert.ToByte(mac[..2], 16) & 0x01) != 0) return; // multicast/broadcast source = not a device

        if (_known == null)
        {
            // Loaded lazily on first use; any read or parse failure gives an empty set.
            try { _known = new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(KnownPath)) ?? new(), StringComparer.OrdinalIgnoreCase); }
            catch { _known = new(StringComparer.OrdinalIgnoreCase); }
            // With an empty set, the MACs of this instance's captures are recorded without
            // warnings. The flag is only set here, so it lasts for the Analyzer's whole lifetime,
            // across Reset.
            _firstEver = _known.Count == 0;
        }
        if (!_known.Add(mac)) return;
        if (!_firstEver)
            Warn("ny-enhet:" + mac, WarningLevel.Info, "Ny enhet i nätet: " + p.SourceDisplay,
                "MAC-adressen " + mac + " har inte setts i någon tidigare fångst. Det är oftast en gäst, en ny pryl eller en mobil som bytt privat MAC-adress – men känner du inte igen enheten kan det vara värt att ta reda på vad den är. Ge den gärna ett namn på sidan Enheter.",
                "eth.addr == " + mac, p.TimestampUtc);
        // A MAC learned within five seconds of the last save is written only by a later save or a
        // direct SaveKnown call.
        SaveKnownSoon();
    }

    private void SaveKnownSoon() { if ((DateTime.Now - _lastSave).TotalSeconds >= 5) SaveKnown(); }
    public void SaveKnown()
    {
        if (_known == null) return;
        // Stamped before the write, so a failed write still delays the next automatic try by five
        // seconds; write errors are swallowed.
        _lastSave = DateTime.Now;
        try { File.WriteAllText(KnownPath, JsonSerializer.Serialize(_known)); } catch { }
    }
    private static readonly string KnownPath = Path.Combine(AppInfo.DataFolder, "kanda-enheter.json");
    private HashSet<string>? _known;
    private bool _firstEver;
    /// <summary>
    /// MinValue makes the first automatic save happen immediately.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;

    /// <summary>Packets per second, index = seconds since the first packet.</summary>
    public List<long> PacketsPerSecond { get; } = new();
    /// <summary>
    /// Same indexing as PacketsPerSecond; sums OriginalLength.
    /// </summary>
    public List<long> BytesPerSecond { get; } = new();

    public Dictionary<string, (long Packets, long Bytes)> ByProtocol { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<IPAddress, (long Packets, long Bytes)> BySender { get; } = new();
    /// <summary>
    /// Keys use the canonical endpoint order from AddConversation, lower endpoint first.
    /// </summary>
    public Dictionary<(string Proto, IPAddress A, int PortA, IPAddress B, int PortB), Conversation> Conversations { get; } = new();
    public List<DnsLookup> DnsLog { get; } = new();
    /// <summary>
    /// Open queries awaiting a response; the recipient is the client address as text.
    /// </summary>
    private readonly Dictionary<(int Id, string Name, string Recipient), DnsLookup> _pendingDns = new();
    public Dictionary<string, Warning> Warnings { get; } = new();
    /// <summary>
    /// Last MAC seen for each ARP sender IP.
    /// </summary>
    private readonly Dictionary<IPAddress, string> _arp = new();
    private readonly Dictionary<string, Queue<DateTime>> _arpReplies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<IPAddress, (Queue<DateTime> Q, HashSet<(IPAddress, int)> To)> _syns = new();
    /// <summary>
    /// Per directional flow: highest end sequence seen, payload segments, and retransmitted
    /// segments.
    /// </summary>
    private readonly Dictionary<(IPAddress, int, IPAddress, int), (uint Hi, long Segments, long Retx)> _tcpFlows = new();
    /// <summary>
    /// DNS servers already warned about since Reset.
    /// </summary>
    private readonly HashSet<IPAddress> _seenDnsServers = new();
}
