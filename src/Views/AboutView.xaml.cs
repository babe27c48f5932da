/*
 * Fills the info panel from AppInfo when it is built, then reads the embedded CHANGELOG.md and
 * shows the section for the running version. That section's "- " list items become wrapped text
 * blocks, with bold pieces in semibold and the rest in muted text. If the log is missing, has no
 * matching section or fails to parse, the news panel is left as it was. Hyperlinks are opened
 * through Native.Open instead of being navigated inside the control.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace NetLens.Views;

/// <summary>Infoflik: version, byggdatum, beskrivning, körmiljö, copyright och nyheterna i den version som körs.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        VersionText.Text = "Version " + AppInfo.Version;
        BuildText.Text   = $"Byggd {AppInfo.BuildDate:yyyy-MM-dd HH:mm}";
        DescriptionText.Text = AppInfo.Description;
        RuntimeText.Text = "Körs på " + AppInfo.Runtime;
        CopyrightText.Text = AppInfo.Copyright;
        ShowNews();
    }

    /// <summary>Lägger in ändringsposten för den version som körs (ur den inbäddade CHANGELOG.md).</summary>
    private void ShowNews()
    {
        try
        {
            using Stream? s = typeof(AboutView).Assembly.GetManifestResourceStream("CHANGELOG.md");
            if (s is null) return;
            // Carriage returns are removed so the pattern below only has to handle \n line ends.
            string log = new StreamReader(s).ReadToEnd().Replace("\r", "");
            // The version is escaped so its dots match literally; "1.2" would otherwise also match
            // a heading like "1x2".
            string esc = Regex.Escape(AppInfo.Version);
            // The pattern matches a heading "## [version]", optionally followed by an en dash and
            // one date token, then captures the body lazily up to the next "## [" heading or the
            // end of the text. For example, "## [1.2] – x" yields the date "x".
            Match m = Regex.Match(log,
                @"(?ms)^## \[" + esc + @"\][^\n]*?(?:–\s*(?<date>\S+))?\s*\n(?<body>.*?)(?=^## \[|\z)");
            if (!m.Success) return;

            NewsHeading.Text = m.Groups["date"].Success
                ? $"Nytt i version {AppInfo.Version} ({m.Groups["date"].Value})"
                : "Nytt i version " + AppInfo.Version;

            // varje listpost blir ett eget stycke; **fetstil** visas halvfet, övrig text dämpad utan *kursiv* och `kod`-tecken
            foreach (string line in m.Groups["body"].Value.Split('\n'))
            {
                string t = line.Trim();
                // Only list items are used; blank lines, subheadings and plain paragraphs in the
                // section are skipped.
                if (!t.StartsWith("- ")) continue;
                t = t[2..];

                TextBlock tb = new()
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 4, 0, 4)
                };
                // The capture group keeps the bold pieces in the split result, so "a **b** c"
                // gives "a ", "**b**" and " c".
                foreach (string part in Regex.Split(t, @"(\*\*[^*]+\*\*)"))
                {
                    // Empty pieces appear when a bold piece starts or ends the item.
                    if (part.Length == 0) continue;
                    if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                        tb.Inlines.Add(new Run(part[2..^2]) { FontWeight = FontWeights.SemiBold });
                    else
                        tb.Inlines.Add(new Run(Regex.Replace(part, @"\*([^*]+)\*", "$1").Replace("`", ""))
                            { Foreground = (Brush)FindResource("MutedBrush") });
                }
                NewsList.Children.Add(tb);
            }

            // The panel is shown only if at least one list item was found.
            NewsPanel.Visibility = NewsList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Native.Open(e.Uri.AbsoluteUri);
        // Marking the event handled stops the hyperlink's own navigation.
        e.Handled = true;
    }
}
