using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using NetLens.Services;
using NetLens.Capture;
using NetLens.Views;

namespace NetLens;

public partial class MainWindow : Window
{
    /// <summary>One entry of the navigation list; its page is created the first time it is shown, then kept.</summary>
    public sealed class Page(string name, string label, Func<UserControl> create) : ObservableObject
    {
        public string Name { get; } = name;
        public string Label { get; } = label;
        public UserControl View => field ??= create();

        public int Badge
        {
            get;
            set { if (Set(ref field, value)) OnPropertyChanged(nameof(BadgeVisibility)); }
        }

        public Visibility BadgeVisibility => Badge > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly List<Page> _pages =
    [
        new("Start", "Start", () => new StartView()),
        new("Packets", "Paket", () => new PacketsView()),
        new("Conversations", "Samtal", () => new ConversationsView()),
        new("Statistics", "Statistik", () => new StatisticsView()),
        new("Programs", "Program", () => new ProgramsView()),
        new("Devices", "Enheter", () => new DevicesView()),
        new("Warnings", "Varningar", () => new WarningsView()),
        new("Learn", "Lär dig", () => new LearnView()),
        new("Settings", "Inställningar", () => new SettingsView()),
        new("About", "Om", () => new AboutView()),
    ];

    public MainWindow()
    {
        InitializeComponent();
        Nav.ItemsSource = _pages;
        Nav.SelectedIndex = 0;

        // The capture raises these on the UI thread.
        var capture = CaptureController.Instance;
        void ShowSource() => Title = AppInfo.Name + " – " + capture.SourceText;
        ShowSource();
        capture.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CaptureController.SourceText)) ShowSource(); };
        capture.ErrorOccurred += message => MessageBox.Show(this, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        Page warnings = _pages.Find(p => p.Name == "Warnings")!;
        capture.Analysis.WarningsChanged += () => warnings.Badge = capture.Analysis.Warnings.Count;
        Loaded += async (_, _) => { if (AppSettings.Current.CheckForUpdates) await CheckForUpdateAsync(false); };
    }

    /// <summary>Shows a page by its name ("Start", "Packets", "Learn" …) from anywhere in the program.</summary>
    public static void GoTo(string page)
    {
        if (Application.Current?.MainWindow is not MainWindow main) return;
        Page? p = main._pages.Find(x => x.Name == page);
        if (p is not null) main.Nav.SelectedItem = p;
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Swapping the kept page in fires its Loaded and IsVisibleChanged, which the pages refresh on.
        if (Nav.SelectedItem is Page p) PageHost.Content = p.View;
    }

    /// <summary>
    /// Reads the update feed (AppSettings.UpdateUrl) and offers a newer version. A check at start-up
    /// (manual false) says nothing unless there is a newer version that the user hasn't skipped.
    /// Returns the status line that Settings shows.
    /// </summary>
    public async Task<string> CheckForUpdateAsync(bool manual)
    {
        var settings = AppSettings.Current;
        if (string.IsNullOrWhiteSpace(settings.UpdateUrl)) return "Ingen adress för uppdateringar är inställd.";
        UpdateInfo? info;
        try
        {
            info = await Http.Client.GetFromJsonAsync<UpdateInfo>(settings.UpdateUrl, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex)
        {
            return "Det gick inte att leta efter uppdateringar: " + ex.Message;
        }
        if (info is null || !System.Version.TryParse(info.Version, out var latest))
            return "Svaret från uppdateringsservern gick inte att läsa.";
        if (latest <= System.Version.Parse(AppInfo.Version)) return $"Du har den senaste versionen ({AppInfo.Version}).";

        string status = $"Version {info.Version} finns (du har {AppInfo.Version}).";
        if (!manual && info.Version == settings.SkippedVersion) return status;

        string text = $"{AppInfo.Name} {info.Version} finns att hämta. Du har version {AppInfo.Version}."
            + (info.Notes.Length > 0 ? "\n\n" + info.Notes : "")
            + "\n\nJa: hämta nu.\nNej: hoppa över den här versionen.\nAvbryt: påminn mig senare.";
        switch (MessageBox.Show(this, text, "Ny version", MessageBoxButton.YesNoCancel, MessageBoxImage.Information))
        {
            case MessageBoxResult.Yes:
                Native.Open(info.DownloadUrl.Length > 0 ? info.DownloadUrl : info.PageUrl);
                break;
            case MessageBoxResult.No:
                settings.SkippedVersion = info.Version;
                settings.Save();
                break;
        }
        return status;
    }
}
