/*
 * Shows a device's MAC, addresses, maker and kind, and edits its name; the caller reads the
 * trimmed NewName after a true dialog result.
 */
using System.Windows;

namespace NetLens.Views;

public partial class RenameDialog : Window
{
    public string NewName => NameBox.Text.Trim();

    public RenameDialog(Devices.DeviceInfo device)
    {
        InitializeComponent();
        var ip = device.Addresses.Length > 0 ? "  ·  " + device.Addresses : "";
        DeviceText.Text = $"{device.Mac}{ip}\n{(device.Vendor.Length > 0 ? device.Vendor : "Okänd tillverkare")}  ·  {device.Kind}";
        // Prefills only a name the user gave or one learned from DHCP, mDNS or reverse DNS; any
        // other name leaves the box empty.
        NameBox.Text = device.HasUserName || device.NameSource is "DHCP" or "mDNS" or "Omvänd DNS"
            ? device.Name
            : "";
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
