/*
 * Drives the Learn tab: a list of topics grouped by their Group, and a panel that shows the
 * selected topic. The static Show can request a topic from elsewhere. The id is kept in _pending
 * until the last constructed instance has loaded, then selected. Selecting a topic fills the text,
 * term and filter lists, an optional example and a "next" link. The buttons load example packets
 * into the capture or send a filter to the packets tab.
 */
namespace NetLens.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NetLens.Capture;
using NetLens.Learning;

/// <summary>Lär-fliken. Instanslagrad, eftersom paketfliken pekar hit med ett ämne man bad om.</summary>
public partial class LearnView : UserControl
{
	/// <summary>
	/// Last constructed view, used by Show to select directly when it is already loaded.
	/// </summary>
	private static LearnView? _instance;
	/// <summary>
	/// Topic id waiting for the view's Loaded event.
	/// </summary>
	private static string? _pending;

	private readonly CaptureController _capture = CaptureController.Instance;

	public LearnView()
	{
		InitializeComponent();
		_instance = this;

		ListCollectionView view = new(Topics.All.ToList());
		view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Topic.Group)));
		this.TopicList.ItemsSource = view;
		// Starting on the first topic keeps the panel from being blank.
		this.TopicList.SelectedIndex = 0;

		// The pending id is cleared whether or not it matched a topic.
		this.Loaded += (_, _) => { if (_pending != null) this.Select(_pending); _pending = null; };
	}

	/// <summary>Öppnar fliken och ämnet. Används när paketdialogen har en förklaring att visa.</summary>
	public static void Show(string topicId)
	{
		// Stored before switching tabs, so a view that loads during the switch picks it up in its
		// Loaded handler.
		_pending = topicId;
		MainWindow.GoTo("Learn");

		if (_instance is { IsLoaded: true } view)
		{
			view.Select(topicId);
			_pending = null;
		}
	}

	private void Select(string id)
	{
		// Unknown ids leave the current selection unchanged.
		if (Topics.Find(id) is { } topic)
			this.TopicList.SelectedItem = topic;
	}

	private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Null when the selection is cleared.
		if (this.TopicList.SelectedItem is not Topic topic)
			return;

		this.GroupText.Text = topic.Group.ToUpperInvariant();
		this.TitleText.Text = topic.Title;
		this.SummaryText.Text = topic.Summary;

		this.LayerDiagram.Visibility = topic.LayerDiagram ? Visibility.Visible : Visibility.Collapsed;
		this.ParagraphList.ItemsSource = topic.Paragraphs;
		this.TermList.ItemsSource = topic.Terms.Select(x => new Pair(x.Term, x.Text)).ToList();
		this.FilterList.ItemsSource = topic.Filters.Select(x => new Pair(x.Filter, x.Text)).ToList();

		(string Id, string Title)? example = topic.Example == null
			? null
			: ExamplePackets.All.FirstOrDefault(a => a.Id == topic.Example);

		// A missing match gives a tuple whose Id is null, not a null result, so both cases are
		// tested on Id.
		this.ExamplePanel.Visibility = example is { Id: not null } ? Visibility.Visible : Visibility.Collapsed;
		this.ExampleTitle.Text = example is { Id: not null } found ? "Exempel: " + found.Title : "";
		// A null Tag makes Example_Click do nothing.
		this.ExampleButton.Tag = example?.Id;

		int index = Topics.All.ToList().IndexOf(topic);
		// For example, index 3 of 10 topics gives topic 4, and the last topic, at index 9, gives
		// no next button.
		Topic? next = index >= 0 && index + 1 < Topics.All.Count ? Topics.All[index + 1] : null;
		this.NextButton.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
		this.NextButton.Tag = next?.Id;
		this.NextText.Text = next == null ? "" : "Nästa: " + next.Title;

		// Each new topic starts at the top of its text.
		this.ContentScroll.ScrollToTop();
	}

	private void Example_Click(object sender, RoutedEventArgs e)
	{
		if (this.ExampleButton.Tag is not string id)
			return;

		Window owner = Window.GetWindow(this);

		// The example replaces the captured packets, so capture must be idle and the user must
		// confirm discarding them.
		if (!_capture.IsIdle)
		{
			MessageBox.Show(owner, "Stoppa fångsten först – exemplet ersätter paketen i listan.", AppInfo.Name);
			return;
		}

		if (!PacketsView.ConfirmDiscard(owner))
			return;

		// The title comes from the same list in which the Tag's id was found.
		string title = ExamplePackets.All.First(a => a.Id == id).Title;
		_capture.OpenExample(title, ExamplePackets.Build(id));

		MainWindow.GoTo("Packets");
		_capture.RequestFilter("");    // visa hela exemplet, och glöm eventuellt gammalt filter
	}

	/// <summary>Klassfiltret från lexikonet läggs in i paketfliken, där man sedan kan ändra det fritt.</summary>
	private void Filter_Click(object sender, RoutedEventArgs e)
	{
		// The button's Tag carries the filter text.
		if (sender is Button { Tag: string filter })
		{
			MainWindow.GoTo("Packets");
			_capture.RequestFilter(filter);
		}
	}

	private void Next_Click(object sender, RoutedEventArgs e)
	{
		// Selecting by id raises SelectionChanged, which redraws the panel.
		if (this.NextButton.Tag is string id)
			this.Select(id);
	}

	public sealed record Pair(string Term, string Text)
	{
		/// <summary>
		/// The filter list puts its filter in Term, and this alias lets its template bind to
		/// Filter.
		/// </summary>
		public string Filter => this.Term;
	}
}
