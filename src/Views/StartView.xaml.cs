/*
 * The start page lists the capture interfaces reported by Npcap, keeps a capture filter, and
 * either starts a live capture through the shared CaptureController or opens a saved file. Refresh
 * runs on each Loaded and re-reads interfaces, Npcap state and recent files, while ShowInterfaces
 * hides virtual interfaces unless Show all is checked. The start button follows both the selected
 * interface and the controller's State, which arrives through PropertyChanged. Starting a capture
 * or opening a file first asks PacketsView.ConfirmDiscard and then switches to the Packets page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NetLens.Capture;
using NetLens.Infrastructure;
using NetLens.Services;

namespace NetLens.Views;

/// <summary>Startsidan – välj ett nätverkskort, sätt eventuellt ett filter och starta fångsten.</summary>
public partial class StartView : UserControl
{
	private readonly CaptureController _capture = CaptureController.Instance;
	private List<CaptureInterface> _all = [];

	public StartView()
	{
		InitializeComponent();
		FilterBox.Text = AppSettings.Current.LastFilter;

		Loaded += (_, _) => Refresh();
		_capture.PropertyChanged += OnCaptureChanged;
		// Called before anything is loaded, so the button starts out disabled because no interface
		// is selected yet.
		UpdateStartButton();
	}

	private void Refresh()
	{
		NpcapMissing.Visibility = NpcapInfo.IsInstalled ? Visibility.Collapsed : Visibility.Visible;

		// Prefers the current selection over the saved device, so a refresh keeps what the user
		// picked.
		var last = (Interfaces.SelectedItem as CaptureInterface)?.DeviceName ?? AppSettings.Current.LastDevice;
		_all = NpcapInfo.GetInterfaces();
		ShowInterfaces(last);

		// Missing files are only hidden from the list; the stored RecentFiles list is not changed.
		var recent = AppSettings.Current.RecentFiles.Where(File.Exists).ToList();
		RecentList.ItemsSource = recent;
		NoRecentText.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void ShowInterfaces(string? select)
	{
		var showAll = ShowAllBox.IsChecked == true;
		// A virtual interface is still shown when it is the one to select, so a saved virtual
		// device stays visible and selected even with Show all off.
		var shown = _all.Where(i => showAll || !i.IsVirtual || i.DeviceName == select).ToList();
		Interfaces.ItemsSource = shown;
		// Falls back to the first item. An empty list gives null, which keeps the start button
		// disabled.
		Interfaces.SelectedItem = shown.FirstOrDefault(i => i.DeviceName == select) ?? shown.FirstOrDefault();
	}

	private void ShowAll_Click(object sender, RoutedEventArgs e)
		=> ShowInterfaces((Interfaces.SelectedItem as CaptureInterface)?.DeviceName);

	private void Interfaces_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateStartButton();

	/// <summary>Filterförslagen – klicka för att ställa in.</summary>
	private void Chip_Click(object sender, RoutedEventArgs e)
	{
		if ((sender as Button)?.Tag is not string tag) return;

		// Any other tag is used as filter text as it stands.
		if (tag == "@self")   // just den maskinen NetLens körs på
		{
			var ip = (Interfaces.SelectedItem as CaptureInterface)?.Address;
			if (string.IsNullOrEmpty(ip))
			{
				MessageBox.Show(Window.GetWindow(this), "Det valda kortet har ingen IPv4-adress.", AppInfo.Name);
				return;
			}
			tag = $"host {ip}";
		}

		FilterBox.Text = tag;
		FilterBox.Focus();
		// Puts the caret at the end so the user can keep typing after the chip text.
		FilterBox.CaretIndex = FilterBox.Text.Length;
	}

	private void OnCaptureChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only State changes matter here, because the button depends only on IsIdle.
		if (e.PropertyName == nameof(CaptureController.State)) UpdateStartButton();
	}

	private void UpdateStartButton()
	{
		StartButton.IsEnabled = _capture.IsIdle && Interfaces.SelectedItem is CaptureInterface;
		StartHint.Text = _capture.IsIdle
			? "Windows frågar om administratörsrättigheter – de behövs bara för själva fångsten."
			: "En fångst pågår. Stoppa den på sidan Paket först.";
	}

	private async void Start_Click(object sender, RoutedEventArgs e)
	{
		if (Interfaces.SelectedItem is not CaptureInterface iface) return;
		var win = Window.GetWindow(this);

		// Shows the Npcap panel instead of trying to capture without the driver.
		if (!NpcapInfo.IsInstalled)
		{
			NpcapMissing.Visibility = Visibility.Visible;
			NpcapMissing.BringIntoView();
			return;
		}
		if (!PacketsView.ConfirmDiscard(win)) return;

		// Navigates before awaiting, so the Packets page is visible while the capture starts.
		MainWindow.GoTo("Packets");
		await _capture.StartAsync(iface, FilterBox.Text.Trim());
	}

	private void Open_Click(object sender, RoutedEventArgs e)
	{
		if (PacketsView.OpenWithDialog(Window.GetWindow(this))) MainWindow.GoTo("Packets");
	}

	private void Recent_Click(object sender, RoutedEventArgs e)
	{
		// When a capture is running, clicking a recent file does nothing.
		if (sender is Button { Tag: string path } && _capture.IsIdle)
		{
			if (!PacketsView.ConfirmDiscard(Window.GetWindow(this))) return;
			_capture.OpenFile(path);
			MainWindow.GoTo("Packets");
		}
	}

	private void NpcapDownload_Click(object sender, RoutedEventArgs e) => Native.Open("https://npcap.com/#download");

	/// <summary>Startar Chrome eller Edge så de sparar sina egna HTTPS-nycklar – samma som på Inställningar.</summary>
	private void Https_Click(object sender, RoutedEventArgs e)
	{
		var win = Window.GetWindow(this);
		// Unlike Settings, which offers a button for every browser, this handler starts only the
		// first one found.
		var browsers = BrowserLauncher.Find();
		if (browsers.Count == 0)
		{
			MessageBox.Show(win, "Varken Chrome eller Edge hittades på datorn.", AppInfo.Name);
			return;
		}

		try
		{
			BrowserLauncher.Start(browsers[0], "https://ralrodex.se/");
			MessageBox.Show(win,
				$"{browsers[0].Name} startades i ett eget fönster som sparar nycklarna.\n\n" +
				"1. Starta en fångst här i NetLens.\n" +
				"2. Surfa i det nya fönstret.\n" +
				"3. Högerklicka på ett HTTPS-paket och välj Följ TCP-ström.\n\n" +
				"Fler val finns under Inställningar.",
				AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			MessageBox.Show(win, "Webbläsaren kunde inte startas.\n\n" + ex.Message,
				AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void NpcapRecheck_Click(object sender, RoutedEventArgs e)
	{
		// Refresh re-reads Npcap state and interfaces, so a completed installation shows up
		// without restarting.
		Refresh();
		if (!NpcapInfo.IsInstalled)
			MessageBox.Show(Window.GetWindow(this), "Npcap hittades fortfarande inte. Har installationen hunnit bli klar?", AppInfo.Name);
	}
}
