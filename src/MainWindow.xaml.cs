using System.Windows;
using System.Windows.Controls;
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
        new("Warnings", "Varningar", () => new WarningsView()),
        new("About", "Om", () => new AboutView()),
    ];

    public MainWindow()
    {
        InitializeComponent();
        Nav.ItemsSource = _pages;
        Nav.SelectedIndex = 0;

        // The capture raises these on the UI thread.
        var capture = CaptureController.Instance;
        Title = AppInfo.Name + " – " + capture.SourceText;
        capture.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CaptureController.SourceText)) Title = AppInfo.Name + " – " + capture.SourceText; };
        capture.ErrorOccurred += message => MessageBox.Show(this, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        Page warnings = _pages.Find(p => p.Name == "Warnings")!;
        capture.Analysis.WarningsChanged += () => warnings.Badge = capture.Analysis.Warnings.Count;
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
}
