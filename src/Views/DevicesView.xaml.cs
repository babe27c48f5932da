/*
 * Shows the devices seen by the shared capture controller as a table and keeps it current while
 * the view is visible. A two-second timer, each visibility change and each names change call
 * Refresh. Refresh rebuilds the rows from a snapshot and starts a background enrichment pass. Rows
 * have buttons to rename a device or to jump to the packets tab filtered on its MAC address.
 */
namespace NetLens.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetLens.Capture;
using NetLens.Devices;

public partial class DevicesView : UserControl
{
	private readonly CaptureController _capture = CaptureController.Instance;
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
	/// <summary>
	/// Set before the first await and cleared in finally, so at most one enrichment pass runs even
	/// though every refresh asks for one.
	/// </summary>
	private bool _enriching;

	public DevicesView()
	{
		InitializeComponent();

		_timer.Tick += (_, _) => this.Refresh();
		// The timer runs only while the view is visible, and becoming visible refreshes at once
		// instead of waiting two seconds.
		this.IsVisibleChanged += (_, _) => { if (this.IsVisible) { this.Refresh(); _timer.Start(); } else _timer.Stop(); };
		// Name changes are ignored while the view is hidden, because becoming visible refreshes
		// anyway.
		_capture.NamesChanged += () => { if (this.IsVisible) this.Refresh(); };
	}

	private void Refresh()
	{
		List<DeviceInfo> devices = _capture.Devices.Snapshot();

		// Fresh Row objects on each refresh replace the bound list as a whole.
		this.DeviceList.ItemsSource = devices.Select(d => new Row(d)).ToList();
		this.EmptyPanel.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

		// For example, 5 devices where 2 have an empty source and 1 has "Tillverkare" give "5
		// enheter, 2 med namn.".
		int named = devices.Count(d => d.NameSource != "" && d.NameSource != "Tillverkare");
		this.CountText.Text = devices.Count == 0 ? "" : $"{devices.Count} enheter, {named} med namn.";    // tillverkarnamn är inget namn

		// Not awaited, so the UI is not held up; any outcome is handled inside EnrichAsync.
		_ = this.EnrichAsync();
	}

	private async Task EnrichAsync()
	{
		if (_enriching)
			return;

		_enriching = true;

		try
		{
			using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
			// The 30-second token limits a pass, and any failure or cancellation is swallowed so
			// the next refresh can try again.
			await _capture.Devices.EnrichAsync(cts.Token);
		}
		catch { }
		finally { _enriching = false; }
	}

	private void Rename_Click(object sender, RoutedEventArgs e)
	{
		// The button's Tag must carry its Row, or the click does nothing.
		if (sender is not Button { Tag: Row row })
			return;

		RenameDialog dialog = new(row.Device) { Owner = Window.GetWindow(this) };

		if (dialog.ShowDialog() != true)
			return;

		// The change is keyed by MAC, and the refresh shows it without waiting for the timer.
		_capture.Devices.Rename(row.Mac, dialog.NewName);
		this.Refresh();
	}

	private void ShowPackets_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not Button { Tag: Row row })
			return;

		MainWindow.GoTo("Packets");
		_capture.RequestFilter("eth.addr == " + row.Mac);    // hela sekvensen, i båda riktningarna
	}

	/// <summary>
	/// Swedish culture gives the packet count its thousands separator.
	/// </summary>
	private static readonly System.Globalization.CultureInfo Sv = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");

	/// <summary>En rad i tabellen. Texten byggs här, inte i XAML.</summary>
	public sealed record Row(DeviceInfo Device)
	{
		public string Mac => this.Device.Mac;
		public string Name => this.Device.Name;
		public string Kind => this.Device.Kind;
		public bool HasUserName => this.Device.HasUserName;

		public string Addresses => this.Device.Addresses.Length > 0 ? this.Device.Addresses : "–";
		public string VendorText => this.Device.Vendor.Length > 0 ? this.Device.Vendor : "okänd tillverkare";

		public string SourceText => this.Device.NameSource.Length > 0
			? $"Namnet kommer från: {this.Device.NameSource}  ·  senast sedd {this.Device.LastSeen:HH:mm:ss}"
			: $"Senast sedd {this.Device.LastSeen:HH:mm:ss}";

		/// <summary>
		/// Packet count and byte total are split over two lines.
		/// </summary>
		public string TrafficText => this.Device.Packets.ToString("N0", Sv) + " paket\n" + NetLens.Infrastructure.Format.Bytes(this.Device.Bytes);
	}
}
