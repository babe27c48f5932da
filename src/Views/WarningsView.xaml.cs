/*
 * Shows the capture's analysis warnings as a list. The list refreshes every two seconds, but only
 * while the view is visible. From a row, the user can jump to the packet list filtered for that
 * warning.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NetLens.Analysis;
using NetLens.Capture;

namespace NetLens.Views
{
    public partial class WarningsView : UserControl
    {
        public sealed record Row(string Title, string Text, string When, string Filter, Brush Color, string Icon);

        private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

        private readonly CaptureController _capture = CaptureController.Instance;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

        public WarningsView()
        {
            InitializeComponent();
            _timer.Tick += (_, _) => Refresh();
            // Refreshing as soon as the view becomes visible avoids showing stale rows until the
            // first tick. Stopping the timer when hidden avoids rebuilding a list nobody sees.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    Refresh();
                    _timer.Start();
                }
                else
                {
                    _timer.Stop();
                }
            };
        }

        private void Refresh()
        {
            // Rows are sorted most severe first, then by most recent occurrence. The level selects
            // a brush from resources and one of two icon glyphs, with the warning and serious
            // levels sharing the same glyph.
            var rows = _capture.Analysis.Warnings.Values
                .OrderByDescending(w => w.Level)
                .ThenByDescending(w => w.Last)
                .Select(w => new Row(
                    w.Title,
                    w.Text,
                    When(w),
                    w.Filter,
                    (Brush)FindResource(w.Level switch
                    {
                        WarningLevel.Allvarlig => "BadBrush",
                        WarningLevel.Varning => "WarnBrush",
                        _ => "Accent2Brush"
                    }),
                    w.Level is WarningLevel.Varning or WarningLevel.Allvarlig ? "\uE7BA" : "\uE946"))
                .ToList();

            WarningList.ItemsSource = rows;
            EmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string When(Warning w)
        {
            DateTime first = w.First.ToLocalTime();
            DateTime last = w.Last.ToLocalTime();
            // A single occurrence shows just its time. Otherwise the count uses Swedish digit
            // grouping, so 1500 appears as 1 500.
            if (w.Count == 1) return $"Kl. {first:HH:mm:ss}";
            return $"{w.Count.ToString("N0", Sv)} gånger, första kl. {first:HH:mm:ss}, senast kl. {last:HH:mm:ss}";
        }

        private void ShowPackets_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from anything but a button whose Tag is a string are ignored.
            if (sender is not Button { Tag: string filter }) return;
            MainWindow.GoTo("Packets");
            _capture.RequestFilter(filter);
        }
    }
}
