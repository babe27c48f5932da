using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using NetLens.Analysis;
using NetLens.Decoding;
using NetLens.Devices;
using NetLens.Files;
using NetLens.Infrastructure;
using NetLens.Services;

namespace NetLens.Capture;

/// <summary>
/// Coordinates a capture: starts it through <see cref="CaptureSession"/>, decodes the packets
/// on the way in, keeps them in <see cref="Packets"/> and remembers everything else the window
/// needs to show — packet sizes by program, own interfaces and their addresses, and the names
/// that have been resolved. One shared instance so that the Capture page, the filter window,
/// the analysis and the file all talk about the same thing.
/// </summary>
public sealed class CaptureController : ObservableObject
{
    /// <summary>
    /// One shared instance; the constructor is private.
    /// </summary>
    public static CaptureController Instance { get; } = new();
    private static readonly System.Globalization.CultureInfo Sv = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");

    // ---- what the other pages look at -----------------------------------

    /// <summary>Byte counts for all programs that sent or received anything in the capture.</summary>
    public Dictionary<string, ProgramStats> Programs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many packets without a program neither came from nor went to this PC.</summary>
    public long OtherPackets { get; private set; }

    /// <summary>How many packets to or from this PC had no program attached.</summary>
    public long UnknownProgramPackets { get; private set; }

    /// <summary>The name that other computers use for each address, as far as this capture knows.</summary>
    public SharedNames SharedNames { get; }

    /// <summary>The addresses this capture has given to devices, and their interface.</summary>
    public DeviceRegistry Devices { get; }

    /// <summary>Raised on the UI thread when <see cref="SharedNames"/> has changed.</summary>
    public event Action? NamesChanged;

    /// <summary>Raised when some page asks for the packet list to be filtered.</summary>
    public event Action<string>? FilterRequested;

    /// <summary>Asks for the packet list to be filtered with <paramref name="filter"/>.</summary>
    public void RequestFilter(string filter) => FilterRequested?.Invoke(filter);

    // ---- state -----------------------------------------------------------

    public ObservableCollection<PacketRecord> Packets { get; } = new();

    public Analyzer Analysis { get; } = new();

    /// <summary>Where the capture is: idle, starting, capturing or stopping.</summary>
    public CaptureState State
    {
        get;
        // The three dependent properties are derived from State, so they are announced together
        // with it.
        private set { if (Set(ref field, value)) { OnPropertyChanged(nameof(IsCapturing)); OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(StartStopText)); } }
    }

    public bool IsCapturing => State is CaptureState.Starting or CaptureState.Capturing;
    public bool IsIdle => State == CaptureState.Idle;

    public string StartStopText => IsCapturing ? "Stoppa" : "Starta fångst";

    private string _sourceText = "Ingen fångst ännu";
    /// <summary>What the page header says about what is on screen ("Fångar på WiFi", "Fil: …", "Exempel …").</summary>
    public string SourceText
    {
        get => _sourceText;
        private set => Set(ref _sourceText, value);
    }

    private string _statusText = "";
    /// <summary>Fältet under paketlistan: paketantal, hastighet, storlek och status.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    /// <summary>Have the packets changed since they were last saved or loaded.</summary>
    public bool HasUnsaved
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>The file the current packets were last saved to or read from, if any.</summary>
    public string? CurrentFile
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>The interface that was last used for a capture (for «capture again»).</summary>
    public CaptureInterface? LastInterface => _interface;

    /// <summary>A human readable reason a capture could not be started or ended abnormally.</summary>
    public event Action<string>? ErrorOccurred;
    /// <summary>Raised on the UI thread whenever packets are added.</summary>
    public event Action? PacketsAdded;

    // ---- capture ---------------------------------------------------------

    private readonly ConcurrentQueue<PacketRecord> _incoming = new();
    private readonly DispatcherTimer _drain;
    private CaptureSession? _session;
    private DateTime _firstTimestamp;
    private int _nextNumber;
    private long _bytes;
    private long _lastSecondCount;
    private DateTime _lastSecond;
    private DateTime _startedAt;
    private ProcessMap? _processMap;
    private CaptureInterface? _interface;

    private CaptureController()
    {
        // Drain runs on the dispatcher thread every 100 ms at idle priority, so Packets is changed
        // only there, while OnPacket just queues.
        _drain = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMilliseconds(100) };
        _drain.Tick += (_, _) => Drain();

        SharedNames = new SharedNames();
        Devices = new DeviceRegistry(SharedNames);

        // When the user wants to see names instead of numbers, the device registry supplies them.
        PacketRecord.NameResolver = (ip, mac) => AppSettings.Current.ShowNames ? Devices.NameFor(ip, mac) : null;
        SharedNames.Changed += () => Ui(() => NamesChanged?.Invoke());
    }

    /// <summary>Starts a capture on <paramref name="iface"/>, replacing whatever is on screen now.</summary>
    public async Task StartAsync(CaptureInterface iface, string filter)
    {
        // A capture starts only from idle; a second start while starting or capturing is ignored.
        if (!IsIdle) return;
        if (!NpcapInfo.IsInstalled)
        {
            ErrorOccurred?.Invoke("Npcap är inte installerat. Installera det från npcap.com (sidan Start har en länk) och försök igen.");
            return;
        }

        // Clearing first restarts numbering at 1, so the first new packet sets time zero again.
        ClearInternal();
        _interface = iface;
        State = CaptureState.Starting;
        SourceText = "Startar fångst på " + iface.Name + " …";
        StatusText = "Windows frågar om administratörsrättigheter för fångsten.";

        var settings = AppSettings.Current;
        settings.LastDevice = iface.DeviceName;
        settings.LastFilter = filter;
        settings.Save();

        Devices.RefreshLocalNetwork();

        _processMap?.Dispose();
        _processMap = new ProcessMap();
        // Without a process map the capture still runs, but packets get no program and
        // CountProgram cannot recognise local destinations.
        try { _processMap.Start(); } catch { _processMap = null; }

        var session = new CaptureSession();
        session.PacketReceived += OnPacket;
        session.StatsUpdated += s => _stats = s;
        session.ErrorReceived += msg => Ui(() => ErrorOccurred?.Invoke(msg));
        session.Started += _ => Ui(() =>
        {
            // A Started event that arrives after Stop was requested is ignored, so the state
            // cannot go back to Capturing.
            if (State != CaptureState.Starting) return;
            State = CaptureState.Capturing;
            _startedAt = DateTime.Now;
            _lastSecond = DateTime.Now;
            SourceText = string.IsNullOrWhiteSpace(filter) ? "Fångar på " + iface.Name : "Fångar på " + iface.Name + "  ·  filter: " + filter;
        });
        session.Ended += () => Ui(OnEnded);
        _session = session;

        try
        {
            await session.StartAsync(iface.DeviceName, filter, settings.Promiscuous);
            _drain.Start();
        }
        catch (OperationCanceledException oce)
        {
            // A cancelled start ends up in the status line instead of being raised as an error.
            OnEnded(); // makes the page show "Ingen fångst ännu" again
            StatusText = oce.Message;
        }
        catch (Exception ex)
        {
            OnEnded();
            ErrorOccurred?.Invoke(ex.Message);
        }
    }

    public void Stop()
    {
        // This only requests the stop; the session's Ended event finishes it through OnEnded.
        if (!IsCapturing) return;
        State = CaptureState.Stopping;
        StatusText = "Stoppar …";
        _session?.Stop();
    }

    /// <summary>
    /// Stops the helper child process if one is running and saves the known devices, which a loaded
    /// file has no other save for (called from the app's exit handler).
    /// </summary>
    public void StopForExit()
    {
        Analysis.SaveKnown();
        // Errors are ignored so the exit handler carries on.
        try { _session?.Stop(); _session?.Dispose(); } catch { }
    }

    private void OnEnded()
    {
        // OnEnded is reached from the Ended event and from the failure paths of StartAsync. Once
        // the state is idle and there is no session, further calls do nothing.
        if (State == CaptureState.Idle && _session is null) return;
        _processMap?.Dispose();
        _processMap = null;
        Analysis.SaveKnown();

        var session = _session;
        _session = null;
        session?.Dispose();

        // Draining before stopping the timer shows records queued after its last tick.
        Drain(); // show whatever is still in transit
        _drain.Stop();

        var anyPackets = Packets.Count > 0;
        if (State != CaptureState.Idle && _interface is not null)
            SourceText = anyPackets ? "Fångst på " + _interface.Name + " (stoppad)" : "Ingen fångst ännu";

        State = CaptureState.Idle;
        UpdateStatus(final: true);
    }

    private void OnPacket(RawPacket raw)
    {
        var number = Interlocked.Increment(ref _nextNumber);
        // The first packet fixes time zero. RelativeTime is clamped, so a later packet stamped 2
        // ms before the first shows 0 rather than -0.002.
        if (number == 1) _firstTimestamp = raw.TimestampUtc;

        var record = PacketRecord.Decode(raw, number, _firstTimestamp);

        var comment = raw.Comment;
        // A comment written by SaveFile restores the program. Without one the live process map is
        // asked, and that map is null once a capture has ended.
        if (comment is not null) ApplyComment(record, comment);
        else _processMap?.Assign(record);

        Devices.Learn(record);

        _incoming.Enqueue(record);
    }

    /// <summary>Moves queued packets into the ordered collection, at most 20 000 at a time.</summary>
    private void Drain()
    {
        var moved = 0;
        // A MaxPackets setting below 1000, including zero or a negative value, acts as 1000.
        var maxPackets = Math.Max(1000, AppSettings.Current.MaxPackets);
        // Moving at most 20 000 records per tick keeps the window responsive; the rest stay queued
        // for the next tick.
        while (moved < 20_000 && _incoming.TryDequeue(out var rec))
        {
            if (Packets.Count >= maxPackets)
            {
                // At the limit the queued remainder is dropped. The message is raised only while
                // capturing, and Stop leaves that state, so it appears once per capture.
                _incoming.Clear();
                if (IsCapturing) { Stop(); ErrorOccurred?.Invoke("Fångsten stoppades vid " + maxPackets.ToString("N0", Sv) + " paket (gränsen kan ändras under Inställningar)."); }
                break;
            }
            Packets.Add(rec);
            _bytes += rec.OriginalLength;
            CountProgram(rec);
            Analysis.Add(rec);
            moved++;
        }
        if (moved > 0)
        {
            HasUnsaved = true;
            PacketsAdded?.Invoke();
        }
        UpdateStatus();
    }

    private CaptureStats? _stats;
    private double _pps;

    private void UpdateStatus(bool final = false)
    {
        var parts = new List<string> { Packets.Count.ToString("N0", Sv) + " paket", Format.Bytes(_bytes) };
        if (IsCapturing)
        {
            var now = DateTime.Now;
            if ((now - _lastSecond).TotalSeconds >= 1)
            {
                // The rate is measured over the elapsed span: 1 500 packets added in 1.5 s gives 1
                // 000 paket/s. Between updates the previous rate is shown.
                _pps = (Packets.Count - _lastSecondCount) / (now - _lastSecond).TotalSeconds;
                _lastSecondCount = Packets.Count;
                _lastSecond = now;
            }
            parts.Add(_pps.ToString("0", Sv) + " paket/s");
            parts.Add((now - _startedAt).ToString(@"hh\:mm\:ss"));
        }
        var stats = _stats;
        if (stats is not null && (IsCapturing || final))
            parts.Add(stats.Dropped + stats.InterfaceDropped == 0 ? "0 tappade" : (stats.Dropped + stats.InterfaceDropped).ToString("N0", Sv) + " tappade");
        // While starting, the status keeps the text about administrator rights.
        if (State != CaptureState.Starting)
            StatusText = string.Join("  ·  ", parts);
    }

    // ---- clearing, loading, saving --------------------------------------

    /// <summary>Clears the list (only when nothing is being captured).</summary>
    public void Clear()
    {
        if (!IsIdle) return;
        ClearInternal();
        SourceText = "Ingen fångst ännu";
        StatusText = "";
    }

    private void ClearInternal()
    {
        _incoming.Clear();
        Packets.Clear();
        _nextNumber = 0;
        _bytes = 0;
        _lastSecondCount = 0;
        _pps = 0;
        _stats = null;
        CurrentFile = null;
        HasUnsaved = false;
        Programs.Clear();
        OtherPackets = 0;
        UnknownProgramPackets = 0;
        Devices.Clear();
        Analysis.Reset();
    }

    /// <summary>Loads a .pcap/.pcapng file, replacing whatever was there.</summary>
    public void OpenFile(string path)
    {
        if (!IsIdle) return;
        List<RawPacket> raw;
        try
        {
            raw = CaptureFile.Read(path);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("Filen kunde inte öppnas:\n" + path + "\n\n" + ex.Message);
            return;
        }
        Load(raw);
        CurrentFile = path;
        SourceText = System.IO.Path.GetFileName(path);
        AppSettings.Current.AddRecent(path);
    }

    /// <summary>Loads a worked example.</summary>
    public void OpenExample(string title, List<RawPacket> raw)
    {
        if (!IsIdle) return;
        Load(raw);
        CurrentFile = null;
        SourceText = "Exempel: " + title;
    }

    private void Load(List<RawPacket> raw)
    {
        ClearInternal();
        // File packets go through OnPacket so they are numbered and decoded like live ones. The
        // queue is then emptied here at once, without the per-tick cap.
        foreach (var r in raw) OnPacket(r); // queued, decoded and processed below
        var maxPackets = Math.Max(1000, AppSettings.Current.MaxPackets);
        while (_incoming.TryDequeue(out var rec))
        {
            if (Packets.Count >= maxPackets) { _incoming.Clear(); break; }
            Packets.Add(rec);
            _bytes += rec.OriginalLength;
            CountProgram(rec);
            Analysis.Add(rec);
        }
        // Loaded packets match their source, so nothing counts as unsaved.
        HasUnsaved = false;
        UpdateStatus(final: true);
        // With 250 000 packets in the file and a limit of 100 000, this adds "visar de första 100
        // 000 av 250 000".
        if (raw.Count > Packets.Count) StatusText += "  ·  visar de första " + Packets.Count.ToString("N0", Sv) + " av " + raw.Count.ToString("N0", Sv);
        PacketsAdded?.Invoke();
    }

    /// <summary>Saves everything in the list. .pcap when that was the extension, otherwise .pcapng.</summary>
    public bool SaveFile(string path)
    {
        // Each packet's program travels in its comment, so ApplyComment can restore it when the
        // file is reopened.
        var raw = Packets.Select(p => new RawPacket(p.TimestampUtc, p.LinkType, p.Data, p.OriginalLength, CommentFor(p))).ToList();
        try
        {
            if (System.IO.Path.GetExtension(path).Equals(".pcap", StringComparison.OrdinalIgnoreCase))
            {
                // A .pcap file holds a single link type; packets of other types are left out and
                // counted.
                var skipped = CaptureFile.WritePcap(path, raw);
                if (skipped > 0) ErrorOccurred?.Invoke($"{skipped} paket med en annan länktyp kunde inte sparas i .pcap-formatet. Spara som .pcapng för att få med alla.");
            }
            else CaptureFile.WritePcapNg(path, raw);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("Filen kunde inte sparas:\n" + path + "\n\n" + ex.Message);
            return false;
        }

        CurrentFile = path;
        HasUnsaved = false;
        // During a capture the header keeps describing the capture.
        if (IsIdle) SourceText = System.IO.Path.GetFileName(path);
        AppSettings.Current.AddRecent(path);
        return true;
    }

    // ---- by program and what has been said about a computer --------------

    private void CountProgram(PacketRecord rec)
    {
        if (rec.ProcessName is null)
        {
            // A packet with no program counts as unknown when it came from this PC, or when it has
            // a port (SrcPort not negative) and goes to an address the process map calls local.
            // Anything else counts as other.
            if (rec.FromThisPc || (rec.SrcPort >= 0 && _processMap is not null && rec.DstIp is not null && _processMap.IsLocal(rec.DstIp)))
                UnknownProgramPackets++;
            else
                OtherPackets++;
            return;
        }

        // The window title is the key when there is one. Keys ignore case, so processes with equal
        // titles share one entry and their ids collect in Pids.
        var key = rec.ProcessTitle ?? rec.ProcessName;
        if (!Programs.TryGetValue(key, out var p))
        {
            p = new ProgramStats(key, rec.ProcessName);
            Programs[key] = p;
        }
        p.Pids.Add(rec.ProcessId);
        p.Packets++;
        if (rec.FromThisPc) p.BytesOut += rec.OriginalLength; else p.BytesIn += rec.OriginalLength;
        p.LastSeen = rec.TimestampUtc;
        var remote = rec.FromThisPc ? rec.DstIp : rec.SrcIp;
        // A missing remote reads as 0 bytes, so the first packet starts its total.
        if (remote is not null) { p.Remotes.TryGetValue(remote, out var b); p.Remotes[remote] = b + rec.OriginalLength; }
    }

    /// <summary>What a captured packet says about which program sent it, stored as the packet's comment.</summary>
    private static string? CommentFor(PacketRecord p) => p.ProcessName is null ? null
        : $"NetLens: program={p.ProcessName}; pid={p.ProcessId}; titel={p.ProcessTitle}";

    private static void ApplyComment(PacketRecord rec, string comment)
    {
        if (!comment.StartsWith("NetLens:", StringComparison.Ordinal)) return;
        // This skips the 8 characters of "NetLens:". For example, "NetLens: program=app; pid=42;
        // titel=" gives program app, pid 42 and no title. The title comes last and keeps any ';'.
        foreach (var part in comment[8..].Split(';', 3, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Parts without '=' or with an empty key are skipped. Unknown keys and a pid that is
            // not a number are ignored.
            if (eq <= 0) continue;
            var key = part[..eq];
            var value = part[(eq + 1)..];
            switch (key)
            {
                case "program": rec.ProcessName = value; break;
                case "titel": rec.ProcessTitle = value.Length > 0 ? value : null; break;
                case "pid" when int.TryParse(value, out var pid): rec.ProcessId = pid; break;
            }
        }
        // Packets from a file have no live map, so the direction is inferred. A packet is from
        // this PC when its source is on the LAN and its destination is neither on the LAN nor
        // loopback.
        if (rec.ProcessName is not null && rec.SrcIp is not null && rec.DstIp is not null)
            rec.FromThisPc = !IPAddress.IsLoopback(rec.DstIp) && Instance.Devices.IsLan(rec.SrcIp) && !Instance.Devices.IsLan(rec.DstIp);
    }

    // ---- helpers ---------------------------------------------------------

    private static void Ui(Action action)
    {
        // When there is no WPF application the action is dropped. On the dispatcher thread it runs
        // at once; otherwise it is posted.
        var d = Application.Current?.Dispatcher;
        if (d is null) return;
        if (d.CheckAccess()) action(); else d.BeginInvoke(action);
    }
}

/// <summary>What one program has sent and received in the capture.</summary>
public sealed class ProgramStats(string title, string name)
{
    /// <summary>The title of the window when the program is a GUI program, otherwise the process name.</summary>
    public string Title { get; } = title;
    /// <summary>The process name (without .exe).</summary>
    public string Name { get; } = name;
    public HashSet<int> Pids { get; } = [];
    public long Packets { get; set; }
    public long BytesOut { get; set; }
    public long BytesIn { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>Addresses on the other side, with the number of bytes exchanged with each of them.</summary>
    public Dictionary<IPAddress, long> Remotes { get; } = [];
}
