/*
 * Shows totals, a per-second chart, top protocols, top senders and a DNS lookup table, all read
 * from the capture controller's analysis. While the control is visible, a one-second timer calls
 * Refresh, which rebuilds every value and list from that analysis. Toggling between bytes and
 * packets also calls Refresh and changes what is ranked, scaled and charted. Double-clicking a DNS
 * row opens the packet view filtered on that name. Export writes the full DNS log to CSV.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NetLens.Analysis;
using NetLens.Capture;
using NetLens.Infrastructure;

namespace NetLens.Views;

/// <summary>
/// Diagram, protokoll och talare för innevarande eller senaste fångst. Läses från
/// analysmotorn som kör under hela fångsten, alltså visas samma siffror oavsett om
/// fliken är öppen under fångsten eller inte.
/// </summary>
public partial class StatisticsView : UserControl
{
    /// <summary>
    /// All numbers and times are formatted with sv-SE, so thousands separators and decimal commas
    /// follow Swedish conventions.
    /// </summary>
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    private readonly CaptureController _capture = CaptureController.Instance;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public StatisticsView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Refresh();
        IsVisibleChanged += (_, _) =>
        {
            // The timer only runs while the tab is shown. Refreshing immediately on becoming
            // visible avoids showing data up to a second stale.
            if (IsVisible) { Refresh(); _timer.Start(); } else _timer.Stop();
        };
    }

    private bool BytesSelected => BytesMode.IsChecked == true;

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Skips refreshing until the control has loaded. After that, each toggle redraws at once
        // instead of waiting for the next tick.
        if (IsLoaded) Refresh();
    }

    /// <summary>
    /// One row in the protocol or sender list. Width is the bar length in pixels and Value is the
    /// formatted number beside it.
    /// </summary>
    public sealed record Bar(string Name, double Width, string Value);

    private void Refresh()
    {
        var analysis = _capture.Analysis;
        var packets = analysis.PacketsPerSecond.Sum();
        var bytes = analysis.BytesPerSecond.Sum();
        // Each PacketsPerSecond entry is one second of capture. Flooring at 1 keeps the averages
        // below from dividing by zero. For example, 125 entries display as "2 min 5 s".
        var seconds = Math.Max(1, analysis.PacketsPerSecond.Count);

        PacketsText.Text = packets.ToString("N0", Sv);
        BytesText.Text = Format.Bytes(bytes);
        DurationText.Text = analysis.PacketsPerSecond.Count > 0
            ? seconds >= 60 ? $"{seconds / 60} min {seconds % 60} s" : $"{seconds} s"
            : "–";

        if (BytesSelected)
        {
            // Rate converts this to bits per second before choosing a unit.
            AverageText.Text = Rate(bytes / (double)seconds);
            PeakText.Text = analysis.BytesPerSecond.Count > 0 ? Rate(analysis.BytesPerSecond.Max()) : "–";
            Chart.FormatValue = Rate;
            Chart.Values = analysis.BytesPerSecond.Select(v => (double)v).ToList();
        }
        else
        {
            AverageText.Text = (packets / (double)seconds).ToString("0", Sv) + " /s";
            PeakText.Text = analysis.PacketsPerSecond.Count > 0 ? analysis.PacketsPerSecond.Max().ToString("N0", Sv) + " /s" : "–";
            Chart.FormatValue = v => v.ToString("N0", Sv) + " paket/s";
            Chart.Values = analysis.PacketsPerSecond.Select(v => (double)v).ToList();
        }

        var protocols = analysis.ByProtocol.OrderByDescending(p => BytesSelected ? p.Value.Bytes : p.Value.Packets)
            .Take(12).ToList();
        // The largest value, floored at 1, fills 240 pixels and the others scale linearly. Values
        // 600 and 150 give widths 240 and 60. The 2-pixel minimum keeps tiny entries visible.
        var pmax = Math.Max(1, protocols.Count > 0 ? protocols.Max(p => BytesSelected ? p.Value.Bytes : p.Value.Packets) : 1);
        ProtocolList.ItemsSource = protocols.Select(p =>
        {
            var value = BytesSelected ? p.Value.Bytes : p.Value.Packets;
            return new Bar(p.Key, Math.Max(2, 240.0 * value / pmax),
                BytesSelected ? Format.Bytes(p.Value.Bytes) : p.Value.Packets.ToString("N0", Sv));
        }).ToList();

        var senders = analysis.BySender.OrderByDescending(s => BytesSelected ? s.Value.Bytes : s.Value.Packets)
            .Take(10).ToList();
        var smax = Math.Max(1, senders.Count > 0 ? senders.Max(s => BytesSelected ? s.Value.Bytes : s.Value.Packets) : 1);
        SenderList.ItemsSource = senders.Select(s =>
        {
            var value = BytesSelected ? s.Value.Bytes : s.Value.Packets;
            // Falls back to the raw key text when the device list has no name for it.
            var device = _capture.Devices.NameFor(s.Key) ?? s.Key.ToString();
            return new Bar(device, Math.Max(2, 240.0 * value / smax),
                BytesSelected ? Format.Bytes(s.Value.Bytes) : s.Value.Packets.ToString("N0", Sv));
        }).ToList();

        // DNS: medelsvarstiden tas bara över de uppslag som faktiskt fick svar.
        var dnslog = analysis.DnsLog;
        var failed = dnslog.Count(d => d.Failed);
        // Lookups that failed or have no response time are left out, so the average and maximum
        // cover answered lookups only.
        var times = dnslog.Where(d => !d.Failed && d.ResponseMs is not null).Select(d => d.ResponseMs!.Value).ToList();
        DnsSummary.Text = dnslog.Count > 0
            ? dnslog.Count.ToString("N0", Sv) + " uppslag, " + failed + " misslyckades"
                + (times.Count > 0 ? ", svarstid i snitt " + times.Average().ToString("0", Sv) + " ms (högst " + times.Max().ToString("0", Sv) + " ms)" : "")
                + ". Dubbelklicka för att visa paketen."
            : "Inga DNS-uppslag ännu.";

        // Bara den senaste tiden visas, hela loggen ligger kvar för export.
        if (dnslog.Count != (DnsGrid.ItemsSource as IList<DnsRow>)?.Count || dnslog.Any(d => d.ResponseMs is null))
        {
            // The grid is rebuilt only when its row count differs from the log's, or when some
            // lookup is still waiting for a response that may arrive later. Rows are newest first,
            // at most 10000.
            var rows = dnslog.AsEnumerable().Reverse().Take(10000).Select(d => new DnsRow(d)).ToList();
            GridState.Replace(DnsGrid, rows, r => r.Lookup);
        }
    }

    private static string Rate(double bytesPerSecond)
    {
        // Decimal units: 250 000 bytes/s is 2 000 000 bits, shown as "2,0 Mbit/s". 500 bytes/s is
        // 4000 bits, shown as "4 kbit/s".
        var bits = bytesPerSecond * 8;
        return bits >= 1_000_000 ? (bits / 1_000_000).ToString("0.0", Sv) + " Mbit/s"
            : bits >= 1000 ? (bits / 1000).ToString("0", Sv) + " kbit/s"
            : bits.ToString("0", Sv) + " bit/s";
    }

    /// <summary>En DNS-rad för visning; .ToLocalTime i tiden, tomma programfält fylls i.</summary>
    public sealed record DnsRow(DnsLookup Lookup)
    {
        public DateTime Time => Lookup.Time;
        public string TimeText => Lookup.Time.ToLocalTime().ToString("HH:mm:ss.fff", Sv);
        public string Name => Lookup.Name;
        public string Type => Lookup.Type;
        public string Answer => Lookup.Answer;
        public double ResponseMs => Lookup.ResponseMs ?? double.MaxValue; // Vid sortering hamnar de utan svar längst ned
        /// <summary>
        /// Under 10 ms one decimal is kept, so 3.46 shows as "3,5 ms" and 42.7 as "43 ms".
        /// </summary>
        public string ResponseText => Lookup.ResponseMs is { } r ? r.ToString(r < 10 ? "0.0" : "0", Sv) + " ms" : "–";
        public string Program => Lookup.Program ?? "";
        public string Server => Lookup.Server;
        public bool Failed => Lookup.Failed;
    }

    // Dubbelklick på en rad i DNS-listan växlar till Paket med ett filter på värdnamnet.
    private void DnsGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Nothing happens if the double-click did not land on a selected DNS row.
        if (DnsGrid.SelectedItem is not DnsRow row) return;
        MainWindow.GoTo("Packets");
        // The name is placed inside double quotes in the filter expression after switching to the
        // packet view.
        _capture.RequestFilter("dns.namn == \"" + row.Name + "\"");
    }

    private void ExportDns_Click(object sender, RoutedEventArgs e)
    {
        // Exports every lookup in the analysis log, not only the rows in the grid. Times are local
        // and response times are unformatted. The file name carries the current date and minute.
        Csv.Save(Window.GetWindow(this), "DNS-logg " + DateTime.Now.ToString("yyyy-MM-dd HHmm"),
            ["Tid", "Namn", "Typ", "Svar", "Svarstid (ms)", "Misslyckades", "Program", "Klient", "DNS-server"],
            _capture.Analysis.DnsLog.Select(d => new object?[]
            { d.Time.ToLocalTime(), d.Name, d.Type, d.Answer, d.ResponseMs, d.Failed ? "ja" : "nej", d.Program, d.Client, d.Server }));
    }
}
