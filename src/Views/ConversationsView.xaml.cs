/*
 * Shows the capture analysis's conversations in a grid, rebuilt every two seconds while the view
 * is visible and whenever the protocol or search filter changes. Each refresh filters by protocol,
 * wraps each conversation in a Row with device names prefixed to the addresses, applies the
 * search, and keeps the 20,000 heaviest by total bytes. The rows go to GridState.Replace with the
 * conversation as each row's key. From the selected row, the user can jump to the packet view with
 * the conversation's filter, open the byte stream for its first matching packet, or export the
 * rows currently in the grid to CSV.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NetLens.Analysis;
using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Infrastructure;

namespace NetLens.Views;

/// <summary>
/// Konversationsvyn: alla trafikflöden med slutpunkternas adresser, portarna, programmet, paketen och bytena i båda
/// riktningarna, filtrerade på protokoll och sökord. Från raden visas de berörda paketen, strömmen följs eller listan exporteras.
/// </summary>
public partial class ConversationsView : UserControl
{
    /// <summary>
    /// Counts are formatted with Swedish digit grouping, so 12345 is shown as "12 345".
    /// </summary>
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    private readonly CaptureController _capture = CaptureController.Instance;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>Konversationen som en rad i rutnätet.</summary>
    public sealed record Row(Conversation Conversation, string NameA, string NameB)
    {
        public string Protocol => Conversation.Protocol;
        public string PortA => Conversation.PortA < 0 ? "" : Conversation.PortA.ToString();
        public string PortB => Conversation.PortB < 0 ? "" : Conversation.PortB.ToString();
        public long Packets => Conversation.Packets;
        public long BytesAtoB => Conversation.BytesAtoB;
        public long BytesBtoA => Conversation.BytesBtoA;
        public long Bytes => Conversation.Bytes;
        public string AtoBText => Format.Bytes(Conversation.BytesAtoB);
        public string BtoAText => Format.Bytes(Conversation.BytesBtoA);
        public string TotalText => Format.Bytes(Conversation.Bytes);
        public double Seconds => Conversation.Duration.TotalSeconds;
        public string Program => Conversation.Program ?? "";
    }

    public ConversationsView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Refresh();
        // The timer runs only while the view is visible, so a hidden view does no rebuilding.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { Refresh(); _timer.Start(); } else _timer.Stop();
        };
    }

    private void Refresh()
    {
        string search = SearchBox.Text.Trim();
        // "Alla" means no protocol filter and is also used when nothing is selected.
        string proto = (ProtoBox.SelectedItem as ComboBoxItem)?.Content as string ?? "Alla";

        var conversations = _capture.Analysis.Conversations.Values;
        // Rows are built before the search step, so the search also sees device names and not just
        // raw addresses.
        List<Row> rows = conversations
            .Where(c => proto == "Alla" || c.Protocol == proto)
            .Select(c => new Row(c, AddressName(c.AddressA), AddressName(c.AddressB)))
            .Where(r => search.Length == 0 || Matches(r, search))
            .OrderByDescending(r => r.Bytes)           // de tyngsta först; rutnätets egna sortering styr resten
            .Take(20000)
            .ToList();

        GridState.Replace(ConvGrid, rows, r => r.Conversation);
        // If 20,000 rows are kept out of 120,000, the text reads "20 000 av 120 000"; if nothing
        // is filtered or capped, it reads "120 000 konversationer".
        CountText.Text = rows.Count == conversations.Count
            ? conversations.Count.ToString("N0", Sv) + " konversationer"
            : rows.Count.ToString("N0", Sv) + " av " + conversations.Count.ToString("N0", Sv);
    }

    /// <summary>Adressen med enhetens namn före, om ett namn är känt.</summary>
    private string AddressName(IPAddress ip)
    {
        string? name = _capture.Devices.NameFor(ip, null);
        return name is null ? ip.ToString() : name + " (" + ip + ")";
    }

    /// <summary>
    /// Ports must match exactly, so "80" does not match port 8080. Names (which include the IP
    /// text) and the program match as case-insensitive substrings.
    /// </summary>
    private static bool Matches(Row r, string s) =>
        r.NameA.Contains(s, StringComparison.OrdinalIgnoreCase) || r.NameB.Contains(s, StringComparison.OrdinalIgnoreCase)
        || r.PortA == s || r.PortB == s || r.Program.Contains(s, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Change events raised before the view is loaded are ignored.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) Refresh(); }

    private void Proto_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) Refresh(); }

    // ---- åtgärder ----------------------------------------------------------------------------------------------

    private void ShowPackets_Click(object sender, RoutedEventArgs e)
    {
        if (ConvGrid.SelectedItem is not Row row) return;
        MainWindow.GoTo("Packets");
        _capture.RequestFilter(row.Conversation.Filter);
    }

    private void Follow_Click(object sender, RoutedEventArgs e) => Follow();

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Follow();

    /// <summary>Öppnar strömmen i byte-vyn; flöden utan port hoppas över.</summary>
    private void Follow()
    {
        // Conversations without ports cannot be followed as a stream.
        if (ConvGrid.SelectedItem is not Row row || row.Conversation.PortA < 0) return;
        Conversation c = row.Conversation;
        // This finds the first captured packet between the two endpoints in either direction; any
        // protocol other than "TCP" is checked against the UDP flag.
        var first = _capture.Packets.FirstOrDefault(p =>
            p.SrcIp is not null && p.DstIp is not null && p.SrcPort >= 0 &&
            (p.SrcIp.Equals(c.AddressA) && p.SrcPort == c.PortA && p.DstIp.Equals(c.AddressB) && p.DstPort == c.PortB ||
             p.SrcIp.Equals(c.AddressB) && p.SrcPort == c.PortB && p.DstIp.Equals(c.AddressA) && p.DstPort == c.PortA) &&
            p.Has(c.Protocol == "TCP" ? ProtoFlags.Tcp : ProtoFlags.Udp));
        // If no such packet is still captured, nothing opens.
        if (first is not null) StreamWindow.ShowFor(first, Window.GetWindow(this));
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Only the grid's current rows are exported (filtered and capped), not every conversation.
        List<Row> all = (ConvGrid.ItemsSource as IEnumerable<Row>)?.ToList() ?? [];
        Csv.Save(Window.GetWindow(this), "Konversationer " + DateTime.Now.ToString("yyyy-MM-dd HHmm"),
            ["Protokoll", "Adress A", "Port A", "Adress B", "Port B", "Paket", "Byte A till B", "Byte B till A",
             "Byte totalt", "Början", "Sekunder", "Program"],
            all.Select(r => new object[] { r.Protocol, r.NameA, r.PortA, r.NameB, r.PortB, r.Packets, r.BytesAtoB, r.BytesBtoA,
                r.Bytes, r.Conversation.First.ToLocalTime(), r.Seconds, r.Program }));
    }
}
