/*
 * Code-behind for the packet list page: it binds the list to the shared capture controller's
 * packet collection, filters that collection through its default view, and shows the selected
 * packet as a decoded field tree next to a hex view. Filter text reaches ApplyFilter in several
 * ways: typing (validated at once, applied after a debounce), Enter, menu choices, or controller
 * requests routed through SetFilter. ApplyFilter compiles the text into a predicate on the view
 * and saves non-empty filters to settings. Right-click menus on packets and fields build filter
 * expressions, and Combine merges them into the current text. Controller events keep the toolbar,
 * packet counts and empty-state panel current, while static helpers handle discard confirmation
 * and the open and save dialogs for any caller.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;

using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Filtering;
using NetLens.Learning;
using NetLens.Services;

namespace NetLens.Views;

public partial class PacketsView
{
    /// <summary>
    /// Every "N0" count in the UI is formatted with this culture, so thousands are grouped the same
    /// way whatever the system culture is.
    /// </summary>
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    // Exempel ordnas efter vad som är värt att titta på först – inte alfabetiskt.
    private static readonly (string expr, string help)[] Examples =
    [
        ("dns",                                            "Alla namnuppslag"),
        ("inte arp och inte mdns och inte ssdp och inte llmnr", "Dölj bakgrundsbrus i nätet"),
        ("tls.sni innehaller \"google\"",                   "Trafik till Googles tjänster"),
        ("tcp.flaggor.syn och inte tcp.flaggor.ack",        "Nya anslutningsförsök"),
        ("tcp.flaggor.rst",                                 "Avbrutna anslutningar"),
        ("dhcp",                                           "Enheter som får en IP-adress"),
        ("broadcast eller multicast",                      "Skickat till alla eller till grupper"),
        ("http",                                           "Okrypterad webbtrafik"),
        ("icmp",                                           "Ping och felmeddelanden"),
        ("program == \"chrome\"",                          "Bara Chrome"),
        ("fran_datorn och inte (tls eller quic)",          "Okrypterat som datorn skickar"),
        ("langd > 1000",                                   "Stora paket"),
        ("ip.addr == 192.168.1.0/24 och inte (dns eller tls)", "Hemnätet utom DNS och HTTPS (ändra nätet)"),
    ];

    /// <summary>
    /// Used only by the open dialog: the first entry lists the three capture extensions, the second
    /// shows all files. The save dialog builds its own filter that offers only pcapng and pcap.
    /// </summary>
    private const string FileFilter = "Fångstfiler (*.pcapng;*.pcap;*.cap)|*.pcapng;*.pcap;*.cap|Alla filer (*.*)|*.*";

    /// <summary>
    /// This is the same instance the static ConfirmDiscard, OpenWithDialog and SaveWithDialog
    /// fetch, so the instance handlers and the static helpers always act on one capture.
    /// </summary>
    private readonly CaptureController _capture = CaptureController.Instance;
    /// <summary>
    /// This is the default view of the packet collection, created in InitFilter. A null Filter is
    /// how ApplyFilter, UpdateEmpty and UpdateFilterCount tell that no display filter is active.
    /// </summary>
    private ICollectionView? _view;
    /// <summary>
    /// Each valid keystroke restarts this timer, and its tick stops it before applying the text, so
    /// the view is refiltered once after a 350 ms pause rather than on every key.
    /// </summary>
    private readonly DispatcherTimer _filterDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Holds the trimmed text of the last filter that compiled and was applied; ApplyFilter
    /// compares against it to skip a refresh that would change nothing.
    /// </summary>
    private string _appliedFilter = "";      // det filter som faktiskt används
    /// <summary>
    /// Holds the decoded layers of the packet on display, kept so a click in the hex view can find
    /// the field that covers a byte; it is empty when no packet is shown.
    /// </summary>
    private List<FieldNode> _layers = [];

    public PacketsView()
    {
        // The order matters: InitFilter must create the view before SetFilter applies the saved
        // display filter, and the toolbar and empty panel are updated last so they reflect both
        // the controller state and that filter.
        InitializeComponent();
        // The list uses the collection's default view, which is the same object InitFilter
        // fetches, so setting that view's Filter changes what PacketList shows and what
        // PacketList.Items.Count returns.
        PacketList.ItemsSource = _capture.Packets;
        InitFilter();
        SetFilter(AppSettings.Current.LastDisplayFilter);
        AutoScrollBox.IsChecked = AppSettings.Current.AutoScroll;

        _capture.PropertyChanged += OnCaptureChanged;
        _capture.PacketsAdded += OnPacketsAdded;
        _capture.Packets.CollectionChanged += OnPacketsChanged;
        // Other parts of the program can request a filter this way; it replaces the text and is
        // applied immediately, with no debounce.
        _capture.FilterRequested += f => SetFilter(f);
        // Items.Refresh rebuilds the rows so their bindings re-read values when the controller
        // reports changed names.
        _capture.NamesChanged += () => PacketList.Items.Refresh();
        PreviewKeyDown += OnPreviewKeyDown;

        Hex.ByteClicked += Hex_ByteClicked;
        // Any tree item that becomes selected, whether by keyboard, a hex click or code, is
        // scrolled into view. AddHandler is used so the bubbling Selected event from nested items
        // is caught at the tree.
        FieldTree.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is TreeViewItem { } item) item.BringIntoView();
        }));

        UpdateToolbar();
        UpdateEmpty();
    }

    // ---------------- fångstknapparna ----------------

    private void OnCaptureChanged(object? sender, PropertyChangedEventArgs e) => UpdateToolbar();

    private void UpdateToolbar()
    {
        // The start/stop button is disabled only while the controller is stopping. Open and Clear
        // need an idle controller, and Save needs at least one packet.
        bool capturing = _capture.IsCapturing;
        StartStopText.Text = capturing ? "Stoppa" : "Starta fångst";
        StartStopIcon.Text = capturing ? "\uE71A" : "\uE768";   // kvadrat och play
        StartStopButton.IsEnabled = !(_capture.State == CaptureState.Stopping);
        OpenButton.IsEnabled = _capture.IsIdle;
        ClearButton.IsEnabled = _capture.IsIdle;
        SaveButton.IsEnabled = _capture.Packets.Count > 0;

        SourceText.Text = _capture.SourceText;
        StatusText.Text = _capture.StatusText;
        UpdateEmpty();
    }

    /// <summary>
    /// This handler only reacts when the collection is reset: it clears the packet details and
    /// recomputes the toolbar and counts. Normal additions are handled by OnPacketsAdded instead.
    /// </summary>
    private void OnPacketsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ShowPacket(null);
            UpdateToolbar();
            UpdateFilterCount();
        }
    }

    private void OnPacketsAdded()
    {
        // This refreshes only what new packets can change, namely Save, the empty panel and the
        // count, rather than running the whole UpdateToolbar.
        SaveButton.IsEnabled = _capture.Packets.Count > 0;
        UpdateEmpty();
        UpdateFilterCount();

        // Scrolls to the last visible item, which is the last one that passes the filter, and only
        // during a live capture with auto-scroll on.
        if (AutoScrollBox.IsChecked == true && _capture.IsCapturing && PacketList.Items.Count > 0)
            PacketList.ScrollIntoView(PacketList.Items[PacketList.Items.Count - 1]);
    }

    // Tom lista: antingen finns inga paket, eller så döljer filtret alla.
    private void UpdateEmpty()
    {
        bool noPackets = _capture.Packets.Count == 0;
        // allHidden needs packets to exist, a filter to be set and the view to show zero items;
        // with no filter, an empty list can only mean there are no packets.
        bool allHidden = !noPackets && _view?.Filter is not null && PacketList.Items.Count == 0;

        EmptyPanel.Visibility = noPackets || allHidden ? Visibility.Visible : Visibility.Collapsed;
        EmptyClear.Visibility = allHidden ? Visibility.Visible : Visibility.Collapsed;

        if (allHidden)
        {
            EmptyText.Text = "Inga paket matchar filtret";
            string filter = FilterBox.Text.Trim();
            // The hint switches to a program-specific explanation when the filter text starts with
            // "program" or "process", ignoring case. For example, `program == "x"` that matches
            // nothing gets the longer message instead of the spelling hint.
            bool byProgram = filter.StartsWith("program", StringComparison.OrdinalIgnoreCase)
                          || filter.StartsWith("process", StringComparison.OrdinalIgnoreCase);
            EmptyHint.Text = byProgram
                ? $"Inget av de {_capture.Packets.Count.ToString("N0", Sv)} paketen är kopplat till det programmet. Antingen har det inte använt nätet under fångsten, "
                  + "eller så var anslutningarna så korta att Windows hann stänga dem innan de kunde kopplas (till exempel DNS-uppslag som Windows-tjänsten gör åt andra program). Sidan Program visar vilka program som syns."
                : $"Filtret döljer alla {_capture.Packets.Count.ToString("N0", Sv)} paket. Kontrollera stavningen, eller rensa filtret med Esc.";
            return;
        }

        // When packets exist and some are visible, the panel is already collapsed and its texts
        // are left as they are.
        if (!noPackets) return;

        // With no packets at all, the message depends on the capture state; any state other than
        // Starting or Capturing gets the idle text.
        switch (_capture.State)
        {
            case CaptureState.Starting:
                EmptyText.Text = "Startar fångsten …";
                EmptyHint.Text = "Svara Ja när Windows frågar om administratörsrättigheter.";
                break;
            case CaptureState.Capturing:
                EmptyText.Text = "Väntar på paket …";
                EmptyHint.Text = "Fångsten är igång. Kommer inga paket kan filtret vara för snävt, eller så är kortet inte det som används just nu.";
                break;
            default:
                EmptyText.Text = "Inga paket ännu";
                EmptyHint.Text = "Tryck Starta fångst, eller öppna en sparad fil. Kort och filter väljer du på sidan Start.";
                break;
        }
    }

    /// <summary>
    /// This handler is also called from Ctrl+E. While capturing it only stops. Otherwise it needs
    /// the interface saved in settings plus an installed capture driver, and falls back to the
    /// start page if either is missing; unsaved packets must be confirmed before a new capture
    /// starts.
    /// </summary>
    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_capture.IsCapturing)
        {
            _capture.Stop();
            return;
        }

        // Utan valt kort eller utan Npcap får användaren välja på startsidan.
        var settings = AppSettings.Current;
        // The device is matched by DeviceName against the saved one, so an interface that is no
        // longer present gives null.
        var device = NpcapInfo.GetInterfaces().FirstOrDefault(i => i.DeviceName == settings.LastDevice);
        if (device is null || !NpcapInfo.IsInstalled)
        {
            MainWindow.GoTo("Start");
            return;
        }

        if (!ConfirmDiscard(Window.GetWindow(this))) return;

        // This starts the capture with the saved capture filter from settings, which is separate
        // from the display filter in this view.
        await _capture.StartAsync(device, settings.LastFilter);
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenWithDialog(Window.GetWindow(this));

    private void Save_Click(object sender, RoutedEventArgs e) => SaveWithDialog(Window.GetWindow(this));

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // If the user cancels, or if ConfirmDiscard's save dialog is cancelled or its save fails,
        // the packets stay.
        if (!ConfirmDiscard(Window.GetWindow(this))) return;
        _capture.Clear();
    }

    private void AutoScroll_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved as soon as the box is clicked. When PacketList_SelectionChanged
        // unchecks the box from code, Click is not raised, so that change is not persisted.
        AppSettings.Current.AutoScroll = AutoScrollBox.IsChecked == true;
        AppSettings.Current.Save();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Key combinations with Alt arrive as Key.System with the real key in SystemKey;
        // normalizing here lets Ctrl+Alt+Shift+T be recognized.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ctrl+Alt+Shift+T följer strömmen för det markerade paketet.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift) && key == Key.T)
        {
            if (PacketList.SelectedItem is PacketRecord p)
                StreamWindow.ShowFor(p, Window.GetWindow(this));
            // The key press is marked handled even when no packet is selected, so the shortcut
            // never reaches other handlers.
            e.Handled = true;
            return;
        }

        // The shortcuts below require Ctrl alone, with no other modifier, and are checked against
        // e.Key.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;

        switch (e.Key)
        {
            case Key.E:
                StartStop_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F:
                FilterBox.Focus();
                FilterBox.SelectAll();
                e.Handled = true;
                break;
            // Ctrl+O and Ctrl+S are consumed only under the same conditions that enable their
            // toolbar buttons; otherwise the key passes on unhandled.
            case Key.O when _capture.IsIdle:
                OpenWithDialog(Window.GetWindow(this));
                e.Handled = true;
                break;
            case Key.S when _capture.Packets.Count > 0:
                SaveWithDialog(Window.GetWindow(this));
                e.Handled = true;
                break;
        }
    }

    // ---------------- visningsfiltret ----------------

    // Bygger den vy som filtret går mot.
    private void InitFilter()
    {
        // This is the view PacketList already displays, so its Filter is what hides rows.
        _view = CollectionViewSource.GetDefaultView(_capture.Packets);

        // The tick stops the timer first so it fires once per pause, then applies with fromTyping
        // true so a compile error does not move the caret while the user is typing.
        _filterDebounce.Tick += (_, _) => { _filterDebounce.Stop(); ApplyFilter(FilterBox.Text, fromTyping: true); };

        // Högerklick markerar först raden under pekaren – menyn gäller alltid det man ser.
        FieldTree.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Walks up the visual tree from the clicked element to the nearest TreeViewItem. A
            // click on empty space selects nothing, so the menu then acts on the previous
            // selection.
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null; o = VisualTreeHelper.GetParent(o))
            {
                if (o is TreeViewItem item)
                {
                    item.IsSelected = true;
                    item.Focus();
                    break;
                }
            }
        };

        UpdateFilterCount();
    }

    private void ApplyFilter(string text, bool fromTyping)
    {
        Func<PacketRecord, bool>? predicate;
        try
        {
            // A compile failure leaves the view's current filter untouched; a null predicate
            // clears the view's filter.
            predicate = DisplayFilter.Compile(text);
        }
        catch (FilterException ex)
        {
            ShowFilterError(ex);
            // Medan användaren skriver ska inte ett trasigt filter ändra visningen.
            // Men markör och felmeddelande ska påminna om var felet sitter.
            if (!fromTyping) FilterBox.CaretIndex = Math.Min(ex.Position, FilterBox.Text.Length);
            return;
        }

        ShowFilterError(null);
        // The early return needs the trimmed text to equal the applied one and its blankness to
        // match whether a filter is set. For example, with "dns" applied, typing "dns " does
        // nothing; at startup an empty text with no filter also returns here.
        if (text.Trim() == _appliedFilter && (string.IsNullOrWhiteSpace(text) == (_view?.Filter is null)))
            return;   // samma filter – inget att göra

        // Bevara markeringen: ett tomt filter ska inte slänga bort raden man tittar på.
        var selected = PacketList.SelectedItem;

        if (_view is not null)
            using (_view.DeferRefresh())
                _view.Filter = predicate is null ? null : o => predicate((PacketRecord)o);

        _appliedFilter = text.Trim();
        // Only non-empty filters are saved, so clearing the filter keeps the last used one for the
        // constructor to restore at the next start.
        if (_appliedFilter.Length > 0)
        {
            AppSettings.Current.LastDisplayFilter = _appliedFilter;
            AppSettings.Current.Save();
        }

        UpdateFilterCount();

        // If the previously selected packet still passes the new filter, the list scrolls back to
        // it.
        if (selected is not null && PacketList.Items.Contains(selected))
            PacketList.ScrollIntoView(selected);
    }

    private void ShowFilterError(FilterException? ex)
    {
        // With a null ex the text counts as valid: the box gets a green tint when it has text and
        // the normal surface when empty.
        bool empty = string.IsNullOrWhiteSpace(FilterBox.Text);
        if (ex is null)
        {
            FilterError.Visibility = Visibility.Collapsed;
            FilterBox.Background = empty ? (Brush)FindResource("SurfaceBrush")
                                         : new SolidColorBrush(Color.FromArgb(20, 22, 163, 74));   // grön ton = giltigt
            FilterIcon.Foreground = (Brush)FindResource(empty ? "MutedBrush" : "GoodBrush");
        }
        else
        {
            FilterBox.Background = new SolidColorBrush(Color.FromArgb(22, 220, 38, 38));
            FilterIcon.Foreground = (Brush)FindResource("BadBrush");
            // The position is shown 1-based, so an error at Position 0 reads "tecken 1".
            FilterError.Text = $"{ex.Message}  (tecken {ex.Position + 1})";
            FilterError.Visibility = Visibility.Visible;
        }
    }

    private void UpdateFilterCount()
    {
        int all = _capture.Packets.Count;
        bool filtered = _view?.Filter is not null;
        // When a filter is active, the shown count comes from the view's items. For example, 12
        // matches out of 1234 packets read "12 av 1 234" in the Swedish format.
        int shown = filtered ? PacketList.Items.Count : all;
        FilterCount.Text = filtered ? $"{shown.ToString("N0", Sv)} av {all.ToString("N0", Sv)}"
                                    : $"{all.ToString("N0", Sv)} paket";
        // UpdateEmpty runs last because it depends on the same counts and filter state.
        UpdateEmpty();
    }

    private void SetFilter(string text)
    {
        // TextChanged is raised during the Text assignment, so the flag has to be set before it
        // and cleared after it to keep suggestions from opening for programmatic text.
        _suppressSuggest = true;
        FilterBox.Text = text;
        FilterBox.CaretIndex = text.Length;
        _suppressSuggest = false;
        SuggestPopup.IsOpen = false;
        // This cancels the debounce that TextChanged just started, so the filter is applied
        // exactly once, right away.
        _filterDebounce.Stop();
        ApplyFilter(text, fromTyping: false);
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder and the clear button swap visibility depending on whether the box is
        // empty.
        FilterPlaceholder.Visibility = FilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilterClear.Visibility = FilterBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Fel visas i realtid – rött och med förklaringen – men filtret byts först när det går att uttrycka.
        var error = DisplayFilter.Validate(FilterBox.Text);
        ShowFilterError(error);

        _filterDebounce.Stop();
        // The timer is restarted only for valid text, so the debounce never applies a broken
        // expression and the previous filter stays in effect while the text is invalid.
        if (error is null) _filterDebounce.Start();

        // Suggestions are refreshed only for edits the user makes, never for SetFilter or
        // InsertSuggestion.
        if (!_suppressSuggest) UpdateSuggestions();
    }

    private void FilterBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the popup has items, the arrow keys, Tab, Enter and Escape go to it first.
        // SelectedIndex starts at -1, so the first Down gives Min(count-1, 0) = 0, and Up from -1
        // or 0 stays at 0.
        if (SuggestPopup.IsOpen && SuggestList.Items.Count > 0)
        {
            switch (e.Key)
            {
                case Key.Down:
                    SuggestList.SelectedIndex = Math.Min(SuggestList.Items.Count - 1, SuggestList.SelectedIndex + 1);
                    SuggestList.ScrollIntoView(SuggestList.SelectedItem);
                    e.Handled = true;
                    return;
                case Key.Up:
                    SuggestList.SelectedIndex = Math.Max(0, SuggestList.SelectedIndex - 1);
                    SuggestList.ScrollIntoView(SuggestList.SelectedItem);
                    e.Handled = true;
                    return;
                case Key.Tab:
                // Tab is consumed even with nothing selected, because InsertSuggestion ignores
                // null. Enter is taken by the popup only when a row is selected; otherwise it
                // falls through and applies the filter.
                case Key.Enter when SuggestList.SelectedItem is not null:
                    InsertSuggestion(SuggestList.SelectedItem as Suggestion);
                    e.Handled = true;
                    return;
                case Key.Escape:
                    SuggestPopup.IsOpen = false;
                    e.Handled = true;
                    return;
            }
        }

        switch (e.Key)
        {
            // Enter cancels the pending debounce and applies right away with fromTyping false, so
            // an error moves the caret to where it sits.
            case Key.Enter:
                _filterDebounce.Stop();
                ApplyFilter(FilterBox.Text, fromTyping: false);
                e.Handled = true;
                break;
            // Escape clears the filter only when there is text; with an empty box the key is left
            // unhandled.
            case Key.Escape when FilterBox.Text.Length > 0:
                SetFilter("");
                e.Handled = true;
                break;
        }
    }

    private void FilterBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // When focus moves into the suggestion list, for example on a click, the popup stays open
        // so SuggestList_MouseUp can insert the chosen word.
        if (e.NewFocus is DependencyObject d && (d == SuggestList || SuggestList.IsAncestorOf(d)))
            return;
        SuggestPopup.IsOpen = false;
    }

    private void FilterClear_Click(object sender, RoutedEventArgs e)
    {
        SetFilter("");
        FilterBox.Focus();
    }

    // ----- förslag medan man skriver -----

    private void UpdateSuggestions()
    {
        string text = FilterBox.Text;
        // The word is the run of word characters just before the caret. For example, with "tcp.fl"
        // and the caret at the end, wordStart walks back to 0 and the word is "tcp.fl".
        int caret = Math.Min(FilterBox.CaretIndex, text.Length);

        // Ordet markören står i.
        int wordStart = caret;
        while (wordStart > 0 && IsWordChar(text[wordStart - 1])) wordStart--;
        string word = text.Substring(wordStart, caret - wordStart);

        // No suggestions appear for an empty word, for a word that starts with a digit, or where
        // the text before the word expects a value.
        if (word.Length == 0 || char.IsDigit(word[0]) || ExpectsValue(text[..wordStart]))
        {
            SuggestPopup.IsOpen = false;
            return;
        }

        // A suggestion that exactly matches the typed word is dropped, and at most 12 are shown.
        var matches = DisplayFilter.Suggestions(word)
            .Where(s => !s.field.Equals(word, StringComparison.OrdinalIgnoreCase))
            .Take(12)
            .Select(s => new Suggestion(s.field, s.help))
            .ToList();

        if (matches.Count == 0)
        {
            SuggestPopup.IsOpen = false;
            return;
        }

        // The word's start is remembered so InsertSuggestion replaces the whole word, not just the
        // text at the caret.
        _suggestStart = wordStart;
        SuggestList.ItemsSource = matches;
        // Nothing is preselected, so Enter applies the text as typed ("dns" stays "dns") until Down picks a suggestion.
        SuggestList.SelectedIndex = -1;
        SuggestPopup.IsOpen = true;
    }

    // Ska markören vara där ett värde eller operator ska stå i stället för ett fält?
    private static bool ExpectsValue(string before)
    {
        // This returns true when the trimmed text before the word ends in a comparison operator,
        // '~' or '{', or when its last word is one of the contains or matches keywords. For
        // example, after `tls.sni innehaller ` the word being typed is a value, so fields are not
        // suggested.
        string t = before.TrimEnd();
        if (t.EndsWith("==") || t.EndsWith("!=") || t.EndsWith('<') || t.EndsWith('>')
            || t.EndsWith('=') || t.EndsWith('~') || t.EndsWith('{'))
            return true;

        int start = t.Length;
        while (start > 0 && IsWordChar(t[start - 1])) start--;
        string w = t[start..].ToLowerInvariant();
        return w is "innehaller" or "innehåller" or "contains" or "matches" or "matchar";
    }

    private static bool IsWordChar(char c)
        => char.IsLetterOrDigit(c) || c is '_' or '.' or '-' or ':' or '/';

    /// <summary>
    /// Set by UpdateSuggestions and read by InsertSuggestion.
    /// </summary>
    private int _suggestStart;
    /// <summary>
    /// While this is true, TextChanged skips UpdateSuggestions; it is raised only around
    /// programmatic Text assignments.
    /// </summary>
    private bool _suppressSuggest;

    private void InsertSuggestion(Suggestion? s)
    {
        if (s is null) return;
        string text = FilterBox.Text;
        int caret = Math.Min(FilterBox.CaretIndex, text.Length);
        // The start is clamped to the caret in case the caret has moved left since the suggestions
        // were built.
        int start = Math.Min(_suggestStart, caret);
        string insert = s.Word;
        // The text between the word start and the caret is replaced, and everything after the
        // caret is kept. For example, "ip.a" with start 0 and caret 4 plus "ip.addr" gives
        // "ip.addr", with the caret moved to 7.
        string result = text[..start] + insert + text[caret..];
        _suppressSuggest = true;
        FilterBox.Text = result;
        FilterBox.CaretIndex = start + insert.Length;
        _suppressSuggest = false;
        SuggestPopup.IsOpen = false;
        FilterBox.Focus();
    }

    private void SuggestList_MouseUp(object sender, MouseButtonEventArgs e)
        => InsertSuggestion(SuggestList.SelectedItem as Suggestion);

    // En rad i förslagslistan: fältnamnet läses, förklaringen visas bredvid.
    private sealed record Suggestion(string Word, string Help);

    // ----- filtermenyn: spara och exempel -----

    private void FilterMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click. Save is enabled only for valid, non-empty text that
        // is not already saved, and Remove is offered only when it is saved; new saves are
        // inserted first, so the list runs newest first.
        var settings = AppSettings.Current;
        string current = FilterBox.Text.Trim();
        bool canSave = current.Length > 0 && DisplayFilter.Validate(current) is null;
        bool isSaved = settings.SavedFilters.Contains(current);

        var menu = new ContextMenu();

        var save = new MenuItem { Header = "Spara det här filtret", IsEnabled = canSave && !isSaved };
        save.Click += (_, _) => { settings.SavedFilters.Insert(0, current); settings.Save(); };
        menu.Items.Add(save);

        if (isSaved)
        {
            var remove = new MenuItem { Header = "Ta bort det från sparade filter" };
            remove.Click += (_, _) => { settings.SavedFilters.Remove(current); settings.Save(); };
            menu.Items.Add(remove);
        }

        if (settings.SavedFilters.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "SPARADE", IsEnabled = false, FontSize = 11 });
            foreach (var f in settings.SavedFilters)
            {
                // Underscores are doubled because a menu header treats a single '_' as an
                // access-key marker and would otherwise hide it.
                var item = new MenuItem { Header = f.Replace("_", "__"), FontFamily = (FontFamily)FindResource("MonoFont") };
                item.Click += (_, _) => SetFilter(f);
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "EXEMPEL", IsEnabled = false, FontSize = 11 });
        foreach (var (expr, help) in Examples)
        {
            var item = new MenuItem
            {
                Header = expr.Replace("_", "__"),
                InputGestureText = help,
                FontFamily = (FontFamily)FindResource("MonoFont"),
            };
            item.Click += (_, _) => SetFilter(expr);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = FilterMenuButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void PacketMenu_Opened(object sender, RoutedEventArgs e)
    {
        var p = PacketList.SelectedItem as PacketRecord;
        // Following a stream needs a SrcPort of at least 0 and a TCP or UDP flag. The header says
        // UDP when the UDP flag is set and TCP otherwise.
        MenuFollow.IsEnabled = p is { SrcPort: >= 0 } && p.Has(ProtoFlags.Tcp | ProtoFlags.Udp);
        MenuFollow.Header = p?.Has(ProtoFlags.Udp) == true ? "Följ UDP-ström" : "Följ TCP-ström";
        // The conversation and endpoint items are enabled only when the same builders
        // PacketMenu_Click uses return an expression, so a click on an enabled item never finds
        // null.
        MenuConversation.IsEnabled = MenuExcludeConversation.IsEnabled = p is not null && ConversationExpr(p) is not null;
        MenuSource.IsEnabled = p is not null && EndpointExpr(p, source: true) is not null;
        MenuDestination.IsEnabled = p is not null && EndpointExpr(p, source: false) is not null;
        MenuProtocol.IsEnabled = MenuExcludeProtocol.IsEnabled = p is not null && p.Protocol.Length > 0;
        if (p is not null)
        {
            MenuProtocol.Header = $"Filtrera på {p.Protocol}";
            MenuExcludeProtocol.Header = $"Dölj {p.Protocol}";
        }
    }

    private void Follow_Click(object sender, RoutedEventArgs e)
    {
        if (PacketList.SelectedItem is PacketRecord p)
            StreamWindow.ShowFor(p, Window.GetWindow(this));
    }

    // Högerklick på paketlistan: filter byggt på det markerade paketet, med knappens läge.
    private void PacketMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag selects the mode: "conv" or "noconv" for the conversation, "src" or
        // "dst" for an endpoint, and any other tag for the protocol.
        if (PacketList.SelectedItem is not PacketRecord p || sender is not MenuItem { Tag: string mode })
            return;

        string? expr = mode switch
        {
            "conv" or "noconv" => ConversationExpr(p),
            "src" => EndpointExpr(p, source: true),
            "dst" => EndpointExpr(p, source: false),
            _ => ProtocolExpr(p),
        };
        if (expr is null) return;
        // A tag starting with "no" adds an exclusion through Combine's "not" mode. "set" falls to
        // Combine's default branch, which replaces the filter with the new expression.
        Combine(expr, mode.StartsWith("no") ? "not" : "set");
    }

    private static string? EndpointExpr(PacketRecord p, bool source)
    {
        // The IP address is used when present; otherwise the MAC address; null when neither
        // exists.
        if ((source ? p.SrcIp : p.DstIp) is { } ip) return $"ip.addr == {ip}";
        string? mac = source ? p.SrcMac : p.DstMac;
        return mac is null ? null : $"eth.addr == {mac}";
    }

    private static string? ConversationExpr(PacketRecord p)
    {
        if (p.SrcIp is not null && p.DstIp is not null)
        {
            string expr = $"ip.addr == {p.SrcIp} och ip.addr == {p.DstIp}";
            if (p.SrcPort >= 0 && p.DstPort >= 0)
                expr += $" och port == {p.SrcPort} och port == {p.DstPort}";
            return expr;
        }
        // Without both IP addresses it falls back to both MAC addresses, and returns null if
        // either is missing.
        return p.SrcMac is not null && p.DstMac is not null
            ? $"eth.addr == {p.SrcMac} och eth.addr == {p.DstMac}"
            : null;
    }

    private static string ProtocolExpr(PacketRecord p)
        => DisplayFilter.ProtocolKeyword(p.Protocol) ?? $"protokoll == \"{p.Protocol.Replace("\"", "\\\"")}\"";

    // Högerklick på fältet i detaljvyn: bygg filtret på vad som faktiskt står i fältet.
    private void FieldMenu_Opened(object sender, RoutedEventArgs e)
    {
        var n = FieldTree.SelectedItem as FieldNode;
        bool ok = n?.FilterExpr is not null;
        // The header shows the expression that will be used. Every filter item is disabled when
        // the field has no FilterExpr, while Copy only needs some node to be selected.
        FieldFilter.Header = ok ? $"Filtrera på detta:  {n!.FilterExpr.Replace("_", "__")}"
                                : "Filtrera på detta (går inte för det här fältet)";
        FieldFilter.IsEnabled = FieldAnd.IsEnabled = FieldOr.IsEnabled = FieldExclude.IsEnabled = ok;
        FieldCopy.IsEnabled = n is not null;
    }

    private void FieldMenu_Click(object sender, RoutedEventArgs e)
    {
        if (FieldTree.SelectedItem is not FieldNode n || n.FilterExpr is null
            || sender is not MenuItem { Tag: string mode })
            return;

        // The item's Tag ("and", "or", "not" or another value that replaces the filter) is passed
        // straight to Combine as the mode.
        Combine(n.FilterExpr, mode);
    }

    private void FieldCopy_Click(object sender, RoutedEventArgs e)
    {
        if (FieldTree.SelectedItem is not FieldNode n) return;
        try
        {
            // The field's value is copied, or its name when the value is empty; any exception from
            // the clipboard is swallowed.
            Clipboard.SetText(n.Value.Length > 0 ? n.Value : n.Name);
        }
        catch { /* urklippet kan vara upptaget */ }
    }

    // Blandar ihop det nya villkoret med det som redan står i fältet.
    // Parenteser runt, för "och" och "eller" ska inte slå ihop sig i fel ordning.
    private void Combine(string expr, string mode)
    {
        string current = FilterBox.Text.Trim();
        // Current text that does not validate is treated as empty, so a new condition is never
        // appended to a broken expression.
        if (DisplayFilter.Validate(current) is not null) current = "";

        string combined = mode switch
        {
            "and" when current.Length > 0 => $"{Group(current)} och {Group(expr)}",
            "or"  when current.Length > 0 => $"{Group(current)} eller {Group(expr)}",
            "not"                         => current.Length > 0 ? $"{Group(current)} och inte {Group(expr)}" : $"inte {Group(expr)}",
            _                             => expr,
        };
        SetFilter(combined);
    }

    /// <summary>
    /// Parentheses are added only when the text contains a space, so single tokens such as "dns" or
    /// "tcp.flaggor.rst" stay bare.
    /// </summary>
    internal static string Group(string s) => s.Contains(' ') ? $"({s})" : s;

    private void PacketList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowPacket(PacketList.SelectedItem as PacketRecord);

        // Att välja ett äldre paket medan fångsten pågår stänger av följandet av nya paket.
        if (PacketList.SelectedItem is not null && _capture.IsCapturing
            && PacketList.SelectedIndex < PacketList.Items.Count - 1)
            AutoScrollBox.IsChecked = false;
    }

    private void ShowPacket(PacketRecord? p)
    {
        // A null packet clears the tree, the hex view, the range text and the explanation, and
        // shows the "no packet" text.
        if (p is null)
        {
            _layers = [];
            FieldTree.ItemsSource = null;
            Hex.Data = null;
            Hex.SelectionLength = 0;
            HexRange.Text = "";
            ExplainBox.Visibility = Visibility.Collapsed;
            NoPacketText.Visibility = Visibility.Visible;
            return;
        }

        // Öppnad trädnod återfinns på lagrets namn, inte på radens position.
        string? previousLayer = (FieldTree.SelectedItem as FieldNode) is { } prev ? LayerOf(prev).Name : null;

        _layers = FullDecoder.Decode(p);
        NoPacketText.Visibility = Visibility.Collapsed;
        FieldTree.ItemsSource = _layers;

        Hex.Data = p.Data;
        // The hex selection is reset and scrolled to the top, and the range text shows the
        // packet's total length.
        Hex.SelectionStart = 0;
        Hex.SelectionLength = 0;
        HexRange.Text = $"{p.Data.Length} byte";
        HexScroll.ScrollToHome();

        // Förklaringen visas först när ett fält väljs.
        ExplainBox.Visibility = Visibility.Collapsed;

        if (previousLayer is not null)
            if (_layers.FirstOrDefault(l => l.Name == previousLayer) is { } same)
            {
                same.IsExpanded = true;
                same.IsSelected = true;
            }
    }

    private static FieldNode LayerOf(FieldNode n)
    {
        while (n.Parent is { } p) n = p;
        return n;
    }

    private void FieldTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // When nothing is selected, or the selection is not a FieldNode, the explanation is hidden
        // and the hex selection is cleared.
        if (e.NewValue is not FieldNode n)
        {
            ExplainBox.Visibility = Visibility.Collapsed;
            Hex.SelectionLength = 0;
            return;
        }

        // Markeringen i hexvyn följer fältet.
        Hex.SelectionStart = n.Offset;
        Hex.SelectionLength = n.Length;
        // A field with zero length shows the packet's total byte count instead of a range.
        HexRange.Text = n.Length > 0 ? $"{n.RangeText} ({n.Length} byte)"
                                     : $"{Hex.Data?.Length ?? 0} byte";
        Hex.ScrollToSelection();

        // The learn-more topic is looked up from the root layer's FilterExpr; its id is stored in
        // Tag for LearnMore_Click to read.
        var topic = Topics.ForLayer(LayerOf(n).FilterExpr);
        LearnMore.Visibility = topic is null ? Visibility.Collapsed : Visibility.Visible;
        LearnMore.Tag = topic?.Id;
        LearnMoreText.Text = topic is null ? "" : $"Läs mer: {topic.Title} →";

        // Fält utan egen förklaring får lagrets.
        string explanation = n.Explanation;
        // The fallback always takes the root layer's text, however deep the field is. A layer node
        // has no parent, so its own empty explanation stays empty.
        if (explanation.Length == 0 && n.Parent is { } parent)
            explanation = LayerOf(parent).Explanation;

        // The box stays visible when there is a topic even without an explanation, so the
        // learn-more link can still be shown.
        if (explanation.Length == 0 && topic is null)
        {
            ExplainBox.Visibility = Visibility.Collapsed;
            return;
        }

        // The title includes the byte range only for fields that cover bytes.
        ExplainTitle.Text = n.Length > 0 ? $"{n.Name}  ·  {n.RangeText}" : n.Name;
        ExplainText.Text = explanation;
        ExplainBox.Visibility = Visibility.Visible;
    }

    private void LearnMore_Click(object sender, RoutedEventArgs e)
    {
        if (LearnMore.Tag is string id)
            LearnView.Show(id);
    }

    // Klick på en byte väljer fältet som täcker den och fäller ut vägen dit.
    private void Hex_ByteClicked(int offset)
    {
        // FindField searches the current packet's layers; when no field covers the byte, nothing
        // changes.
        var field = FullDecoder.FindField(_layers, offset);
        if (field is null) return;

        // Every ancestor is expanded before the field is marked selected, so the field is visible
        // in the tree.
        for (var parent = field.Parent; parent is not null; parent = parent.Parent)
            parent.IsExpanded = true;
        field.IsSelected = true;
    }

    // ---------------- öppna och spara ----------------

    public static bool ConfirmDiscard(Window? owner)
    {
        var capture = CaptureController.Instance;
        // Returns true when the caller may go ahead and drop the packets: nothing is unsaved, or
        // the capture is empty.
        if (!capture.HasUnsaved || capture.Packets.Count == 0) return true;

        string message = "Fångsten med " + capture.Packets.Count.ToString("N0", Sv)
                       + " paket har inte sparats.\n\nVill du spara den först?";
        var answer = owner is null
            ? MessageBox.Show(message, AppInfo.Name, MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
            : MessageBox.Show(owner, message, AppInfo.Name, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Yes returns the result of the save dialog, which is false if it is cancelled or the save
        // fails. No returns true. Cancel, or closing the box, returns false.
        return answer switch
        {
            MessageBoxResult.Yes => SaveWithDialog(owner),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    public static bool OpenWithDialog(Window? owner)
    {
        var capture = CaptureController.Instance;
        // Returns false when a capture is running, when the user declines to discard, or when the
        // dialog is cancelled; otherwise it returns true once the file name has been passed to
        // OpenFile.
        if (!capture.IsIdle || !ConfirmDiscard(owner)) return false;

        var dialog = new OpenFileDialog
        {
            Filter = FileFilter,
            Title = "Öppna fångst",
        };
        bool? ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (ok != true) return false;

        capture.OpenFile(dialog.FileName);
        return true;
    }

    public static bool SaveWithDialog(Window? owner)
    {
        var capture = CaptureController.Instance;
        // An empty capture counts as success, so ConfirmDiscard's Yes path never blocks on it.
        if (capture.Packets.Count == 0) return true;

        // The suggested name reuses the current file's name without its extension, or otherwise
        // builds one from the current local date and time. DefaultExt together with AddExtension
        // appends .pcapng when the user types no extension.
        string? currentFile = capture.CurrentFile;
        var dialog = new SaveFileDialog
        {
            Filter = "pcapng – Wiresharks standard (*.pcapng)|*.pcapng|pcap – äldre format (*.pcap)|*.pcap",
            Title = "Spara fångst",
            FileName = currentFile is not null
                ? Path.GetFileNameWithoutExtension(currentFile)
                : $"NetLens {DateTime.Now:yyyy-MM-dd HHmm}",
            DefaultExt = ".pcapng",
            AddExtension = true,
        };
        bool? ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (ok != true) return false;

        // The result is whatever the controller's save reports, which lets ConfirmDiscard keep the
        // packets when saving fails.
        return capture.SaveFile(dialog.FileName);
    }
}
