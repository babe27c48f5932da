/*
 * A settings page that shows the values in AppSettings.Current in its controls and saves each
 * change right away, calling Save after every edit. Refresh runs on each Loaded and fills the
 * check boxes and text boxes, the saved-key status, one button per browser found and the Npcap
 * status. Check boxes commit in their Click handlers and text boxes commit on LostFocus. The
 * remaining handlers open folders or pages, delete saved keys or run an update check through the
 * main window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NetLens.Analysis.Tls;
using NetLens.Capture;
using NetLens.Devices;
using NetLens.Infrastructure;
using NetLens.Services;

namespace NetLens.Views;

/// <summary>Inställningar – alla val sparas automatiskt när de ändras.</summary>
public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		InitializeComponent();
		// Runs on every Loaded rather than once, so coming back to the page shows fresh settings,
		// browsers and Npcap state.
		Loaded += (_, _) => Refresh();
	}

	private void Refresh()
	{
		var s = AppSettings.Current;
		// Setting IsChecked from code does not raise Click, so filling the controls here never
		// triggers the save handlers.
		UpdatesBox.IsChecked     = s.CheckForUpdates;
		PromiscuousBox.IsChecked = s.Promiscuous;
		MaxPacketsBox.Text       = s.MaxPackets.ToString();
		ShowNamesBox.IsChecked   = s.ShowNames;
		VendorBox.IsChecked      = s.OnlineVendorLookup;
		// The wording depends on whether the built-in vendor list is available, because then only
		// unknown vendors are looked up online.
		VendorText.Text          = OuiDatabase.IsAvailable
			? "De flesta tillverkare finns i programmets inbyggda lista. Bara okända slås upp på api.macvendors.com – och då skickas bara de sex första tecknen i MAC-adressen (tillverkarkoden)."
			: "Tillverkare slås upp på api.macvendors.com. Bara de sex första tecknen i MAC-adressen (tillverkarkoden) skickas.";
		SharedPathText.Text      = SharedNames.FilePath;
		KeyFileBox.Text          = s.KeyLogFile;

		RefreshKeys();

		// Vilka webbläsare som hittats – och en knapp för varje.
		BrowserButtons.Children.Clear();
		var browsers = BrowserLauncher.Find();
		// Clear above removes the old buttons first, so reloading the page does not duplicate
		// them.
		foreach (var b in browsers)
		{
			var button = new Button
			{
				Content = $"Starta {b.Name} för HTTPS",
				Margin = new Thickness(0, 0, 10, 10),
				Tag = b
			};
			// Children.Count is zero only before the first Add, so only the first browser returned
			// by Find gets the primary style.
			if (BrowserButtons.Children.Count == 0) button.Style = (Style)FindResource("PrimaryButton");
			// Each foreach iteration has its own b, so every button starts its own browser.
			button.Click += (_, _) => StartBrowser(b);
			BrowserButtons.Children.Add(button);
		}
		if (browsers.Count == 0)
			BrowserButtons.Children.Add(new TextBlock { Text = "Varken Chrome eller Edge hittades.", Style = (Style)FindResource("Muted") });

		NpcapText.Text = NpcapInfo.IsInstalled
			? $"Npcap {NpcapInfo.Version} är installerat."
			: "Npcap är inte installerat – fångst går inte att starta, men sparade filer kan öppnas.";
	}

	private void Promiscuous_Click(object sender, RoutedEventArgs e)
	{
		// IsChecked is bool?, and comparing with true turns both null and false into false.
		AppSettings.Current.Promiscuous = PromiscuousBox.IsChecked == true;
		AppSettings.Current.Save();
	}

	private void MaxPackets_LostFocus(object sender, RoutedEventArgs e)
	{
		// Till exempel "200000" eller "200 000" – mellanslag är bara gruppering och får inte göra talet ogiltigt.
		if (int.TryParse(MaxPacketsBox.Text.Replace(" ", "").Replace("\u00A0", ""), out var n))
		{
			// Out-of-range numbers are pulled into bounds: 500 becomes 1000 and 9000000 becomes
			// 5000000.
			AppSettings.Current.MaxPackets = Math.Clamp(n, 1000, 5_000_000);
			AppSettings.Current.Save();
		}
		// Alltid tillbaka till hela siffror – så den inte visar något annat än det som faktiskt gäller.
		MaxPacketsBox.Text = AppSettings.Current.MaxPackets.ToString();
	}

	private void Npcap_Click(object sender, RoutedEventArgs e) => Native.Open("https://npcap.com/#download");

	private void RefreshKeys()
	{
		var path = KeyLog.DefaultPath;
		// The status depends on whether the file exists, not on the count, so an existing but
		// empty key file reports 0 connections.
		var count = KeyLog.Load().Count;
		KeyStatus.Text = File.Exists(path)
			? $"Nycklar för {count} anslutningar finns sparade."
			: "Inga nycklar sparade.";
	}

	/// <summary>Startar en webbläsare som sparar sina HTTPS-nycklar – brukarens egna, bara på hans egen dator.</summary>
	private void StartBrowser(BrowserLauncher.Browser b)
	{
		try
		{
			// Any exception from the launch is caught below and its message is shown to the user.
			BrowserLauncher.Start(b, "https://ralrodex.se/");
			MessageBox.Show(Window.GetWindow(this),
				$"{b.Name} startades i ett eget fönster som sparar nycklarna.\n\nStarta en fångst i NetLens, surfa i det fönstret och använd sedan Följ ström på HTTPS-trafiken.",
				AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			MessageBox.Show(Window.GetWindow(this), "Webbläsaren kunde inte startas.\n\n" + ex.Message,
				AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void DeleteKeys_Click(object sender, RoutedEventArgs e)
	{
		BrowserLauncher.DeleteKeys();
		// Re-reads the key file so the status line matches what is left after deletion.
		RefreshKeys();
	}

	private void KeyFile_LostFocus(object sender, RoutedEventArgs e)
	{
		// Saves on every focus loss, even when the text is unchanged. An empty box is stored as an
		// empty string.
		AppSettings.Current.KeyLogFile = KeyFileBox.Text.Trim();
		AppSettings.Current.Save();
	}

	private void ShowNames_Click(object sender, RoutedEventArgs e)
	{
		AppSettings.Current.ShowNames = ShowNamesBox.IsChecked == true;
		AppSettings.Current.Save();
	}

	private void Vendor_Click(object sender, RoutedEventArgs e)
	{
		AppSettings.Current.OnlineVendorLookup = VendorBox.IsChecked == true;
		AppSettings.Current.Save();
	}

	private void OpenSharedFolder_Click(object sender, RoutedEventArgs e)
	{
		// CreateDirectory does nothing if the folder exists, and it lets the folder open even
		// before any shared names have been written.
		var dir = Path.GetDirectoryName(SharedNames.FilePath)!;
		Directory.CreateDirectory(dir);
		Native.Open(dir);
	}

	private void Updates_Click(object sender, RoutedEventArgs e)
	{
		AppSettings.Current.CheckForUpdates = UpdatesBox.IsChecked == true;
		AppSettings.Current.Save();
	}

	private async void CheckNow_Click(object sender, RoutedEventArgs e)
	{
		// If the main window is not a MainWindow, nothing happens.
		if (Application.Current.MainWindow is not MainWindow main) return;

		// Disabling the button prevents overlapping checks. The finally block re-enables it even
		// if the check throws, though the status then stays at "Letar …".
		CheckNowButton.IsEnabled = false;
		UpdateStatus.Text = "Letar …";
		try { UpdateStatus.Text = await main.CheckForUpdateAsync(true); }
		finally { CheckNowButton.IsEnabled = true; }
	}

	private void DownloadPage_Click(object sender, RoutedEventArgs e) => Native.Open("https://ralrodex.se/program/netlens/");

	private void ForgetRecent_Click(object sender, RoutedEventArgs e)
	{
		// StartView.Refresh reads this list, so the start page shows no recent files after its
		// next load.
		AppSettings.Current.RecentFiles.Clear();
		AppSettings.Current.Save();
	}

	private void OpenFolder_Click(object sender, RoutedEventArgs e) => Native.Open(AppInfo.DataFolder);
}
