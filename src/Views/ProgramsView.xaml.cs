using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NetLens.Capture;
using NetLens.Infrastructure;

namespace NetLens.Views;

public partial class ProgramsView : UserControl
{
    /// <summary>
    /// Culture shared by every count below so that "N0" groups digits the Swedish way whatever the
    /// machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Sv = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");

    private readonly CaptureController _capture = CaptureController.Instance;
    /// <summary>
    /// Polls once a second, but only while the view is visible, so a hidden view does no refresh
    /// work.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ProgramsView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Refresh();
        IsVisibleChanged += (_, _) =>
        {
            // Refreshes at once when shown, so the list isn't stale until the timer's first tick.
            if (IsVisible) { Refresh(); _timer.Start(); }
            else _timer.Stop();
        };
    }

    private void Refresh()
    {
        var ranked = _capture.Programs.Values
            .OrderByDescending(p => p.BytesIn + p.BytesOut)
            .ToList();

        // The largest total sets the bar scale. It falls back to 1 for an empty list, because Max
        // on an empty sequence would throw.
        var max = ranked.Count > 0 ? ranked.Max(p => p.BytesIn + p.BytesOut) : 1L;

        ProgramList.ItemsSource = ranked.Select(p =>
        {
            // Takes the four remotes with the highest values and names each through the device
            // table, falling back to its plain string form.
            var chattyWith = p.Remotes
                .OrderByDescending(r => r.Value)
                .Take(4)
                .Select(r => _capture.Devices.NameFor(r.Key, null) ?? r.Key.ToString())
                .ToList();

            // Remotes beyond four become a count, so seven remotes show four names and "och 3
            // till".
            var remotes = chattyWith.Count == 0
                ? ""
                : "Pratar med " + string.Join(", ", chattyWith)
                    + (p.Remotes.Count > 4 ? $" och {p.Remotes.Count - 4} till" : "");

            var pidText = p.Pids.Count == 1 ? $"PID {p.Pids.First()}" : $"{p.Pids.Count} processer";
            // The program name is repeated in the detail only when the title differs from it,
            // ignoring case.
            var detail = string.Equals(p.Title, p.Name, StringComparison.OrdinalIgnoreCase)
                ? $"{pidText}  ·  {p.Packets.ToString("N0", Sv)} paket"
                : $"{p.Name}  ·  {pidText}  ·  {p.Packets.ToString("N0", Sv)} paket";

            // Scales the bar so the top program gets 420, with a floor of 4. For example, 1,000
            // bytes against a 10,000-byte maximum gives 42.
            var barWidth = Math.Max(4, 420d * (p.BytesIn + p.BytesOut) / Math.Max(1, max));
            ProcessMap.PathByName.TryGetValue(p.Name, out var exePath);

            return new Row(p.Title, p.Name, detail,
                Format.Bytes(p.BytesOut), Format.Bytes(p.BytesIn), remotes, barWidth,
                FileIcons.For(exePath));
        }).ToList();

        EmptyPanel.Visibility = ranked.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        CountText.Text = ranked.Count == 1 ? "1 program" : $"{ranked.Count} program";
        UnknownText.Text = $"{_capture.UnknownProgramPackets.ToString("N0", Sv)} paket utan känt program";
        OtherText.Text = $"{_capture.OtherPackets.ToString("N0", Sv)} paket från andra enheter";
        UnknownPill.Visibility = _capture.UnknownProgramPackets > 0 ? Visibility.Visible : Visibility.Collapsed;
        OtherPill.Visibility = _capture.OtherPackets > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowPackets_Click(object sender, RoutedEventArgs e)
    {
        // The program name travels in the button's Tag; any other sender is ignored.
        if (sender is not Button { Tag: string name }) return;
        MainWindow.GoTo("Packets");
        // Navigates first, then asks the capture controller for a filter matching this program by
        // name.
        _capture.RequestFilter($"program == \"{name}\"");
    }

    /// <summary>
    /// A display-only projection of one program for the list.
    /// </summary>
    public sealed record Row(string Title, string Name, string Detail, string OutText, string InText, string Remotes, double BarWidth, ImageSource Icon);
}
