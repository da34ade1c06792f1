/*
 * Shows one transcript from the project's transcript store as painted page canvases, with side
 * tabs for designations, exhibits, notes, search hits and a word index, an optional document
 * viewer column and, once the transcript has video sync, a video player. Reload reads the
 * transcript, its lines, notes, designation set, exhibit mentions, links and Bates numbers into a
 * new TranscriptViewState; the canvases paint from that state and the side lists are refilled from
 * it. Mouse, keyboard, menu and ribbon commands write to the store and then call Reload, or only
 * change the state's selection, hits or current line and repaint. Navigation goes through Jump,
 * which updates the state, repaints and scrolls once layout exists, or keeps the scroll until the
 * control is loaded. RibbonActions builds the ribbon commands from the current state, and
 * NotifyRibbon asks the hub to rebuild them when what they depend on changes.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Formats.Transcripts;

namespace Studio.App;

/// <summary>The open transcript: pages on the left, tools on the right.</summary>
internal sealed partial class TranscriptView : UserControl, IRibbonActions
{
	/// <summary>
	/// Ribbon group names; RibbonActions files each command under one of these six strings.
	/// </summary>
	private const string Find = "Find";
	private const string View = "View";
	private const string Mark = "Mark";
	private const string Exhibit = "Exhibit";
	private const string Reports = "Reports";
	private const string Transcript = "Transcript";

	/// <summary>
	/// Static brushes used by every exhibit row and tooltip; freezing makes them read-only, which
	/// WPF requires before one brush instance can be used from more than one thread.
	/// </summary>
	private static readonly Brush Teal = Frozen(new SolidColorBrush(Color.FromRgb(15, 82, 87)));
	private static readonly Brush TealSoft = Frozen(new SolidColorBrush(Color.FromRgb(227, 239, 240)));
	private static readonly Brush GraySoft = Frozen(new SolidColorBrush(Color.FromRgb(238, 239, 241)));
	private static readonly Brush Amber = Frozen(new SolidColorBrush(Color.FromRgb(138, 99, 0)));

	/// <summary>
	/// Freezes the object and returns the same instance, so a static field initializer can create
	/// and freeze a brush in one expression.
	/// </summary>
	private static T Frozen<T>(T f) where T : Freezable
	{
		f.Freeze();
		return f;
	}

	/// <summary>
	/// The project whose transcript store every read and write in this view goes through; _id picks
	/// the transcript within it.
	/// </summary>
	private readonly Project _project;
	private readonly long _id;
	/// <summary>
	/// The snapshot the page canvases paint from; Reload replaces it with a new object each time,
	/// carrying over only selection, hits and hit text. It stays null if the first Reload finds the
	/// transcript missing, which is why most handlers check it or rely on the constructor's Reload
	/// having succeeded.
	/// </summary>
	private TranscriptViewState? _state;
	/// <summary>
	/// Loaded from the store only on a rebuild or when no state exists yet; a plain Reload keeps
	/// these lines and only refreshes marks, notes and links.
	/// </summary>
	private IReadOnlyList<TranscriptLine> _lines = [];
	/// <summary>
	/// Holds one TranscriptPageCanvas per sheet; its top margin is added back in when Jump turns a
	/// canvas position into a scroll offset.
	/// </summary>
	private readonly StackPanel _pagesPanel = new() { Margin = new Thickness(18, 14, 18, 30) };
	private readonly ScrollViewer _scroll = new()
	{
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
		Background = new SolidColorBrush(Color.FromRgb(238, 239, 241)),
	};
	/// <summary>
	/// One entry per sheet, in page order: a single page normally, up to four when condensed. HitAt
	/// and Jump search them front to back, so order matters.
	/// </summary>
	private readonly List<TranscriptPageCanvas> _canvases = [];
	/// <summary>
	/// Set only by the toggle's Checked and Unchecked handlers; BuildPages reads it to choose the
	/// sheet size and RibbonActions to label the View command.
	/// </summary>
	private bool _condensed;

	// Selecting across pages: the anchor stays put while the end follows the mouse.
	private PageLine? _anchor;
	/// <summary>
	/// True from a left-button press on the pages until release; MouseMove extends the selection
	/// only while it is set and the button is still down.
	/// </summary>
	private bool _dragging;
	/// <summary>
	/// Key of the exhibit mention or Bates number the pages tooltip currently describes, or null
	/// over plain text, so MouseMove builds a new ToolTip only when the pointer moves onto a
	/// different target.
	/// </summary>
	private string? _tipKey;

	/// <summary>
	/// The last values handed to the ribbon: whether lines are selected, the title, condensed mode,
	/// whether video sync exists, and whether the exhibit catalog is non-empty. NotifyRibbon
	/// compares the current values against this tuple.
	/// </summary>
	private (bool, string, bool, bool, bool)? _ribbonState;

	/// <summary>
	/// Docks top first, then the optional bottom, and adds fill last; DockPanel stretches its last
	/// child over the remaining space by default, so fill must stay the final Add.
	/// </summary>
	internal static System.Windows.Controls.DockPanel Chrome(UIElement top, UIElement fill, UIElement? bottom = null)
	{
		var panel = new System.Windows.Controls.DockPanel();
		if (top is not null) { System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top); panel.Children.Add(top); }
		if (bottom is not null) { System.Windows.Controls.DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom); panel.Children.Add(bottom); }
		panel.Children.Add(fill);
		return panel;
	}
	/// <summary>
	/// Its text is parsed by GoTo when Enter is pressed; Ctrl+G and the ribbon's Go to focus it and
	/// select its contents.
	/// </summary>
	private readonly TextBox _goto = new() { Width = 70, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Type a page, or page:line, and press Enter (Ctrl+G)" };
	/// <summary>
	/// Enter runs RunSearch with this text; Ctrl+F and the ribbon's Find focus it.
	/// </summary>
	private readonly TextBox _search = new() { Width = 200, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Words to find. Put a phrase in quotes. Enter finds (Ctrl+F)." };
	/// <summary>
	/// Toggling rebuilds every canvas through BuildPages, because the number of pages per sheet
	/// changes how pages are grouped.
	/// </summary>
	private readonly ToggleButton _condensedToggle = new() { Content = "4 up", Height = 26, Padding = new Thickness(10, 0, 10, 0), ToolTip = "Show four pages to a sheet, like a condensed transcript" };
	private readonly TextBlock _status = new() { Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
	private readonly TextBlock _title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };

	// Side.
	private readonly TabControl _side = new() { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
	/// <summary>
	/// Refilled by FillDesignations with one coloured row per designation type plus a summary line.
	/// </summary>
	private readonly StackPanel _totals = new() { Margin = new Thickness(10, 8, 10, 6) };
	private readonly ListBox _designations = new() { BorderThickness = new Thickness(0) };
	/// <summary>
	/// Its items carry string tags for the three fixed choices and long issue ids for the rest;
	/// FillNotes filters on that tag.
	/// </summary>
	private readonly ComboBox _issueFilter = new() { Height = 26, Margin = new Thickness(10, 8, 10, 6) };
	private readonly ListBox _notes = new() { BorderThickness = new Thickness(0) };
	/// <summary>
	/// Widens or narrows the search scope and reruns the search without switching tabs.
	/// </summary>
	private readonly CheckBox _allTranscripts = new() { Content = "Search every transcript", Margin = new Thickness(10, 8, 10, 6) };
	private readonly ListBox _hits = new() { BorderThickness = new Thickness(0) };
	private readonly TextBox _wordFilter = new() { Height = 26, Margin = new Thickness(10, 8, 10, 6), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Type the start of a word" };
	private readonly ListBox _words = new() { BorderThickness = new Thickness(0) };
	private readonly ListBox _wordPlaces = new() { BorderThickness = new Thickness(0), Height = 140 };
	/// <summary>
	/// Sorted by word; built at the end of Reload whenever it is null, and set back to null on a
	/// rebuild so it is built again from the new lines.
	/// </summary>
	private SortedDictionary<string, List<PageLine>>? _wordIndex;

	// The open document, beside the transcript.
	private readonly ColumnDefinition _docColumn = new() { Width = new GridLength(0) };
	/// <summary>
	/// Both document columns start at zero width, hiding the viewer; ShowInViewer widens them and
	/// the viewer's close button sets them back to zero.
	/// </summary>
	private readonly ColumnDefinition _docSplitColumn = new() { Width = new GridLength(0) };
	private readonly Border _docHost = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(214, 217, 222)), BorderThickness = new Thickness(1, 0, 0, 0) };
	private readonly TextBlock _docTitle = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
	/// <summary>
	/// Created on the first ShowInViewer call, together with its title bar and close button, and
	/// reused afterwards.
	/// </summary>
	private ViewerPanel? _viewer;
	private readonly ContentControl _video = new();
	/// <summary>
	/// A scroll that Jump could not do because the control was not loaded yet; a later Jump before
	/// loading replaces it, so only the latest target is kept.
	/// </summary>
	private Action? _pendingJump;
	/// <summary>
	/// Exists only while the transcript has video sync; UpdateVideo creates it on the first synced
	/// Reload and drops it when sync is gone.
	/// </summary>
	private TranscriptVideo? _player;

	// Exhibits.
	private readonly ListBox _exhibits = new() { BorderThickness = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
	/// <summary>
	/// Each keystroke refills the Exhibits list through FillExhibits.
	/// </summary>
	private readonly TextBox _exhibitFilter = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Type a number or words from the description" };
	private readonly TextBlock _exhibitSummary = new() { Foreground = Ui.Muted, FontSize = 11.5, Margin = new Thickness(10, 0, 10, 4) };
	private readonly TextBlock _exhibitStep = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), MinWidth = 64, TextAlignment = TextAlignment.Center };
	private TabItem? _exhibitsTab;
	/// <summary>
	/// Refetched from the store by each FillExhibits; EntryFor looks exhibits up in it by key, so
	/// lookups see the catalog as of the last fill.
	/// </summary>
	private IReadOnlyList<ExhibitEntry> _catalog = [];
	private (string Key, int Index)? _stepAt;   // which exhibit the stepper is following, and where

	/// <summary>
	/// Raised when a search hit in a different transcript is picked, with that transcript's id and
	/// the hit's page:line, so another view can be opened there.
	/// </summary>
	public event Action<long, PageLine>? OpenTranscriptRequested;
	/// <summary>
	/// Raised after a corrected version is loaded, the details are edited or the transcript is
	/// removed.
	/// </summary>
	public event Action? TranscriptChanged;

	/// <summary>
	/// Build must run before Reload, because Reload fills the lists, title and canvases that Build
	/// creates; the first Reload is a rebuild so the lines are loaded and pages built.
	/// </summary>
	public TranscriptView(Project project, long transcriptId)
	{
		_project = project;
		_id = transcriptId;
		Focusable = true;
		Content = Build();
		Reload(rebuild: true);
		// A Jump made before the control was loaded could not scroll, so its stored scroll is run
		// once the control is loaded.
		Loaded += (_, _) => RunPendingJump();
		// PreviewKeyDown tunnels from the root down, so the shortcuts in OnKey are seen before the
		// focused child control handles the key.
		PreviewKeyDown += OnKey;
	}

	public long TranscriptId => _id;

	/// <summary>
	/// Null while the control is not in a window; the dialogs below are passed Owner! and so assume
	/// the view is shown.
	/// </summary>
	private Window? Owner => Window.GetWindow(this);

	/// <summary>
	/// Three rows: toolbar, body and status bar. The body has five columns: the pages, a splitter,
	/// the tools at 330 pixels, and the document splitter and document, which stay at zero width
	/// until something is opened beside the transcript.
	/// </summary>
	private UIElement Build()
	{
		var outer = new Grid();
		outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		outer.RowDefinitions.Add(new RowDefinition());
		outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		var top = new WrapPanel { Margin = new Thickness(12, 8, 12, 8), VerticalAlignment = VerticalAlignment.Center };
		top.Children.Add(_title);
		top.Children.Add(new TextBlock { Text = "Go to", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
		top.Children.Add(_goto);
		top.Children.Add(new Border { Width = 14 });
		top.Children.Add(new TextBlock { Text = "Find", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
		top.Children.Add(_search);
		Grid.SetRow(top, 0);
		outer.Children.Add(top);

		// Placed in the same row as the toolbar and aligned to its bottom, it draws a one-pixel
		// rule under the toolbar without taking its own row.
		var ruleTop = new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(224, 227, 231)), VerticalAlignment = VerticalAlignment.Bottom };
		Grid.SetRow(ruleTop, 0);
		outer.Children.Add(ruleTop);

		var body = new Grid();
		body.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 300 });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330), MinWidth = 220 });
		body.ColumnDefinitions.Add(_docSplitColumn);
		body.ColumnDefinitions.Add(_docColumn);

		_scroll.Content = _pagesPanel;
		body.Children.Add(_scroll);

		var split = new GridSplitter { Width = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = new SolidColorBrush(Color.FromRgb(230, 232, 235)) };
		Grid.SetColumn(split, 1);
		body.Children.Add(split);

		// The tools, with the video above them once there's something to show.
		var rightSide = new Grid { Background = Brushes.White };
		rightSide.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		rightSide.RowDefinitions.Add(new RowDefinition());
		// The video host sits in the auto-sized first row, so it takes no height while it has no
		// content.
		rightSide.Children.Add(_video);
		Grid.SetRow(_side, 1);
		rightSide.Children.Add(_side);
		Grid.SetColumn(rightSide, 2);
		body.Children.Add(rightSide);

		var split2 = new GridSplitter { Width = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = new SolidColorBrush(Color.FromRgb(230, 232, 235)) };
		Grid.SetColumn(split2, 3);
		body.Children.Add(split2);

		Grid.SetColumn(_docHost, 4);
		body.Children.Add(_docHost);

		Grid.SetRow(body, 1);
		outer.Children.Add(body);

		var statusBar = new Border { Background = new SolidColorBrush(Color.FromRgb(246, 247, 248)), Height = 26, Child = _status };
		Grid.SetRow(statusBar, 2);
		outer.Children.Add(statusBar);

		// Side tabs are built before the handlers below are attached; the tab order BuildSide
		// leaves is what the numeric tab indexes elsewhere depend on.
		BuildSide();
		// Enter or the arrows in a box, not the page.
		_goto.KeyDown += (_, e) =>
		{
			// Marking Enter handled keeps it from going further as an ordinary keystroke once GoTo
			// has acted on it.
			if (e.Key == Key.Enter) { GoTo(_goto.Text); e.Handled = true; }
		};
		_search.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter) { RunSearch(); e.Handled = true; }
		};
		// Each toggle also tells the ribbon, whose View command shows "One page" or "4 up"
		// depending on the mode.
		_condensedToggle.Checked += (_, _) => { _condensed = true; BuildPages(); NotifyRibbon(); };
		_condensedToggle.Unchecked += (_, _) => { _condensed = false; BuildPages(); NotifyRibbon(); };

		// Selection by mouse: press sets or extends it, move drags it, release ends the drag and
		// releases the capture taken on press.
		_pagesPanel.MouseLeftButtonDown += Pages_MouseDown;
		_pagesPanel.MouseMove += Pages_MouseMove;
		_pagesPanel.MouseLeftButtonUp += (_, _) => { if (_dragging) { _dragging = false; _pagesPanel.ReleaseMouseCapture(); } };
		_pagesPanel.MouseRightButtonUp += Pages_RightClick;
		// Scrolling refreshes the status bar, which also lets NotifyRibbon compare its values
		// again.
		_scroll.ScrollChanged += (_, _) => UpdateStatus();
		return outer;
	}

	private void BuildSide()
	{
		// Every side tab gets the same header padding.
		TabItem Tab(string header, UIElement content) => new() { Header = header, Content = content, Padding = new Thickness(8, 3, 8, 3) };

		_side.Items.Add(Tab("Designations", Chrome(_totals, _designations)));
		_side.Items.Add(Tab("Notes", Chrome(_issueFilter, _notes)));
		_side.Items.Add(Tab("Search", Chrome(_allTranscripts, _hits)));

		var wordsBottom = new StackPanel();
		wordsBottom.Children.Add(new TextBlock { Text = "Where it's said", Foreground = Ui.Muted, Margin = new Thickness(10, 6, 10, 2) });
		wordsBottom.Children.Add(_wordPlaces);
		_side.Items.Add(Tab("Word index", Chrome(_wordFilter, _words, wordsBottom)));

		// Exhibits goes in as the second tab, which puts Search at index 3 and Designations at 0.
		// Other code selects tabs by those numbers.
		_side.Items.Insert(1, ExhibitsTab());

		// Double-clicking a row jumps to its range, which for a counter or objection is the
		// response's own range when it has one.
		_designations.MouseDoubleClick += (_, _) =>
		{
			if (_designations.SelectedItem is ListBoxItem { Tag: DesignationItem item })
			{
				Jump(item.Range);
			}
		};
		// Right-click selects the row under the pointer and opens a menu built for that
		// designation or response; placeholder rows have no DesignationItem tag and are ignored.
		_designations.PreviewMouseRightButtonUp += (_, e) =>
		{
			var li = FindItem(e.OriginalSource);
			if (li?.Tag is DesignationItem item)
			{
				li.IsSelected = true;
				li.ContextMenu = DesignationItemMenu(item);
				li.ContextMenu.IsOpen = true;
				e.Handled = true;
			}
		};
		_notes.MouseDoubleClick += (_, _) =>
		{
			if (_notes.SelectedItem is ListBoxItem { Tag: TranscriptNote note })
			{
				Jump(note.Range);
			}
		};
		// Right-clicked, a note offers to be changed or taken out; otherwise the page's own menu.
		_notes.PreviewMouseRightButtonUp += (_, e) =>
		{
			var li = FindItem(e.OriginalSource);
			// Rows that are not notes, such as the disabled placeholder, get no menu here.
			if (li?.Tag is not TranscriptNote note)
			{
				return;
			}
			li.IsSelected = true;
			var menu = new ContextMenu();
			menu.Items.Add(Ui.MenuItem("Go to it", () => Jump(note.Range)));
			menu.Items.Add(Ui.MenuItem(note.IsHighlight ? "Add words to it…" : "Change…", () => EditNote(note)));
			menu.Items.Add(Ui.MenuItem("Remove", () =>
			{
				// Deleting goes straight to the store and Reload rebuilds the notes list, so the
				// row disappears without further bookkeeping.
				_project.Transcripts.DeleteNote(note.Id);
				Reload();
			}));
			li.ContextMenu = menu;
			menu.IsOpen = true;
			e.Handled = true;
		};
		// Changing the filter refills the notes; FillIssues also triggers this when it resets the
		// selected filter.
		_issueFilter.SelectionChanged += (_, _) => FillNotes();
		// Fires on keyboard moves as well as clicks, so arrowing through the hits jumps to each
		// one in turn.
		_hits.SelectionChanged += (_, _) =>
		{
			if (_hits.SelectedItem is not ListBoxItem { Tag: TranscriptHit hit })
			{
				return;
			}
			// A hit in this transcript is selected and scrolled to; a hit elsewhere is handed out
			// through OpenTranscriptRequested.
			if (hit.TranscriptId == _id)
			{
				Jump(new LineRange(hit.At, hit.At));
			}
			else
			{
				OpenTranscriptRequested?.Invoke(hit.TranscriptId, hit.At);
			}
		};
		// keepTab leaves the user on whatever tab holds the checkbox instead of switching to
		// Search again.
		_allTranscripts.Checked += (_, _) => RunSearch(keepTab: true);
		_allTranscripts.Unchecked += (_, _) => RunSearch(keepTab: true);
		_wordFilter.TextChanged += (_, _) => FillWords();
		// Virtualizing keeps only visible rows realized, which matters since FillWords can add up
		// to 3000 items.
		VirtualizingPanel.SetIsVirtualizing(_words, true);
		_words.SelectionChanged += (_, _) =>
		{
			// Cleared first, so deselecting a word leaves the places list empty.
			_wordPlaces.Items.Clear();
			if (_words.SelectedItem is not ListBoxItem { Tag: string word } || _wordIndex is null)
			{
				return;
			}
			// The selected word comes from FillWords, which only adds keys taken from this same
			// index.
			var places = _wordIndex[word];
			foreach (var at in places)
			{
				// Each place shows its page:line and the trimmed line text cut to 44 characters by
				// ClipText.
				var li = new ListBoxItem { Content = $"{at}   " + ClipText(_state?.Line(at)?.Text.Trim() ?? "", 44), Tag = at };
				_wordPlaces.Items.Add(li);
			}
			// Every place of the word becomes a hit and the word becomes the hit text, so the
			// canvases mark all its lines at once.
			if (_state is not null)
			{
				var set = new HashSet<PageLine>();
				foreach (var at in places) { set.Add(at); }
				_state.Hits = set;
				_state.HitText = word;
				Redraw();
			}
		};
		_wordPlaces.SelectionChanged += (_, _) =>
		{
			// Picking a place selects that one line and scrolls to it.
			if (_wordPlaces.SelectedItem is ListBoxItem { Tag: PageLine at })
			{
				Jump(new LineRange(at, at));
			}
		};
	}

	// ---- Load ------------------------------------------------------------

	private static ListBoxItem? FindItem(object source)
	{
		// Climbs the visual tree from the clicked element to the ListBoxItem that contains it, so
		// right-clicks on text or chips inside a row still find the row; null when the click was
		// outside every item.
		for (DependencyObject? d = source as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
		{
			if (d is ListBoxItem item)
			{
				return item;
			}
		}
		return null;
	}

	/// <summary>
	/// Strings longer than n are cut to n-1 characters plus an ellipsis, so the result is exactly n
	/// long; for n = 5, "abcdefg" becomes "abcd…". Callers pass 44, 50 or 60.
	/// </summary>
	private static string ClipText(string s, int n)
		=> s.Length > n ? s.Substring(0, n - 1) + "…" : s;

	public void Reload(bool rebuild = false)
	{
		// Rebuilds the view state from the store, keeping the current selection, hits and hit
		// text; rebuild also reloads the lines and rebuilds the canvases, and otherwise the
		// existing lines are reused.
		var store = _project.Transcripts;
		var t = store.Get(_id);
		// When the transcript is gone the whole control is replaced by a message and the old state
		// is left as it was; nothing below runs.
		if (t is null)
		{
			Content = new Border { Padding = new Thickness(24), Child = Ui.Text("This transcript is no longer in the workspace.", true) };
			return;
		}
		if (rebuild || _state is null)
		{
			_lines = store.Lines(_id);
		}
		// Page number to (line number to line). ToDictionary throws on a duplicate key, so each
		// page:line must occur at most once in the lines.
		var pages = _lines.GroupBy(l => l.Page).ToDictionary(g => g.Key, g => g.ToDictionary(l => l.Line));
		var selection = _state?.Selection;
		var hits = _state?.Hits ?? [];
		var hitText = _state?.HitText ?? "";
		var set = store.DesignationSet(_id);
		var mentions = store.Mentions(_id, _lines);
		// Bates lookups are cached per number; clearing here makes each Reload look them up in the
		// workspace again.
		_batesTargets.Clear();
		// LinesPerPage is the larger of the declared lines per page and the highest line number
		// found, or 25 when there are no lines; a transcript declaring 25 with a line numbered 28
		// gets 28.
		_state = new TranscriptViewState
		{
			Transcript = t,
			Pages = pages,
			PageNumbers = [.. pages.Keys.OrderBy(p => p)],
			LinesPerPage = Math.Max(t.LinesPerPage, _lines.Count == 0 ? 25 : _lines.Max(l => l.Line)),
			Notes = store.Notes(_id),
			Set = set,
			Links = store.ResolvedLinks(_id, mentions),
			Mentions = mentions,
			Bates = BatesFinder.Find(_lines),
			BatesInWorkspace = v => BatesTarget(v) is not null,
			Excluded = [.. set.ExcludedRanges()],
			Selection = selection,
			Hits = hits,
			HitText = hitText,
		};
		_title.Text = t.Title;
		// A rebuild drops the word index and rebuilds the canvases. Otherwise Redraw, which
		// compares each canvas's State with the new _state and rebuilds when they differ.
		if (rebuild)
		{
			_wordIndex = null;
			BuildPages();
		}
		else
		{
			Redraw();
		}
		FillDesignations();
		FillIssues();
		FillNotes();
		FillExhibits();
		// Only on the first fill, when no tab is selected yet, is the first tab (Designations)
		// picked.
		if (_side.SelectedIndex < 0)
		{
			_side.SelectedIndex = 0;
		}
		// Built only when missing, so a plain Reload keeps the word list and its filter as they
		// were.
		if (_wordIndex is null)
		{
			_wordIndex = TranscriptText.WordIndex(_lines);
			FillWords();
		}
		// Runs after the state is built because UpdateVideo reads the state's sync flag and hands
		// the player the lines.
		UpdateVideo();
		UpdateStatus();
	}

	private void BuildPages()
	{
		// Page numbers are taken in order in groups of one or four; ten pages condensed give three
		// canvases with 4, 4 and 2 pages.
		_pagesPanel.Children.Clear();
		_canvases.Clear();
		var pages = _state!.PageNumbers;
		var perSheet = _condensed ? 4 : 1;
		for (var i = 0; i < pages.Count; i += perSheet)
		{
			var shown = pages.Skip(i).Take(perSheet).ToArray();
			var canvas = new TranscriptPageCanvas(_state, shown, _condensed)
			{
				Margin = new Thickness(0, 0, 0, _condensed ? 20 : 14),
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			};
			_canvases.Add(canvas);
			_pagesPanel.Children.Add(canvas);
		}
		// With no pages the loop adds no canvas, so this message is the only child.
		if (pages.Count == 0)
		{
			_pagesPanel.Children.Add(Ui.Text("This transcript has no lines.", true));
		}
	}

	/// <summary>Repaint every page, rebuilding when there were none (a fresh load).</summary>
	private void Redraw()
	{
		// At the first canvas that is not painting the current state, everything is rebuilt and
		// the loop stops; otherwise each canvas is invalidated to repaint from the shared state.
		// With no canvases nothing happens.
		foreach (var c in _canvases)
		{
			if (!ReferenceEquals(c.State, _state))
			{
				BuildPages();
				return;
			}
			c.InvalidateVisual();
		}
	}

	// ---- Status ----------------------------------------------------------

	private void UpdateStatus()
	{
		// Status shows pages, lines, sync, the selection with its line count and, when synced, its
		// duration, and the revision when above 1.
		if (_state is null)
		{
			return;
		}
		var t = _state.Transcript;
		var bits = new List<string> { $"{_state.PageNumbers.Count:N0} pages", $"{_lines.Count:N0} lines" };
		if (t.HasSync)
		{
			bits.Add("synced to video");
		}
		if (_state.Selection is { } sel)
		{
			// AddRange collects the selection's line entries into the set; its count gives the
			// line total and, when the timing is synced, its duration is appended.
			var timing = new LineTiming(_lines);
			var lines = new HashSet<int>();
			timing.AddRange(sel, lines);
			bits.Add($"selected {sel} ({lines.Count:N0} line{(lines.Count == 1 ? "" : "s")}" +
				(timing.Synced ? ", " + LineTiming.Format(timing.Duration(lines)) : "") + ")");
		}
		if (t.Revision > 1)
		{
			bits.Add($"version {t.Revision}");
		}
		_status.Text = string.Join("  ·  ", bits);
		// Selection changes reach this method, so it is also where the ribbon is given a chance to
		// rebuild.
		NotifyRibbon();
	}

	/// <summary>A coloured mark and a line of text, as a list item would show it.</summary>
	private static UIElement Chip(string color, string text, bool bold = false, double indent = 0)
	{
		// A row with a 4-pixel coloured bar and wrapped text; indent shifts response rows right
		// under their designation.
		var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(indent, 0, 0, 0) };
		Brush brush;
		// A colour string that ColorConverter cannot parse throws FormatException, which falls
		// back to gray instead of failing the whole list.
		try
		{
			brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
		}
		catch (FormatException)
		{
			brush = Brushes.Gray;
		}
		row.Children.Add(new Border { Width = 4, Height = 16, Background = brush, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(1) });
		row.Children.Add(new TextBlock { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, MaxWidth = 280 });
		return row;
	}

	private void FillDesignations()
	{
		var set = _state!.Set;
		// Totals returns the per-type totals, the designated and after-rulings line counts and
		// their durations, which are null when there is no timing.
		var (totals, designated, afterRulings, designatedMs, keptMs) = set.Totals(_lines);

		_totals.Children.Clear();
		_totals.Children.Add(new TextBlock { Text = "Running totals", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
		// Types with items are listed, and designation-kind types even with none, so every side
		// shows a running total.
		foreach (var t in totals.Where(t => t.Items > 0 || t.Type.Kind == DesignationKind.Designation))
		{
			// Objections are counted by item only; other kinds show lines, the duration when
			// known, and the item count in parentheses.
			var label = t.Type.Kind != DesignationKind.Objection
				? $"{t.Type.Name}: {t.Lines:N0} lines" + (t.DurationMs is { } ms ? ", " + LineTiming.Format(ms) : "") + $" ({t.Items:N0})"
				: $"{t.Type.Name}: {t.Items:N0}";
			_totals.Children.Add(Chip(t.Type.Color, label));
		}
		var summary = new TextBlock { Foreground = Ui.Muted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
		summary.Text = $"All designated: {designated:N0} lines" + (designatedMs is { } dm ? ", " + LineTiming.Format(dm) : "") +
			$".  After rulings: {afterRulings:N0}" + (keptMs is { } k ? ", " + LineTiming.Format(k) : "") + ".";
		_totals.Children.Add(summary);

		_designations.Items.Clear();
		// Each designation is listed in bold, followed at once by its counters and objections
		// indented by 16.
		foreach (var d in set.Designations)
		{
			var type = set.Type(d.TypeId);
			// The tag keeps the designation, no response, and its range, which double-click and
			// the row menu use.
			var li = new ListBoxItem { Content = Chip(type?.Color ?? "#888888", $"{d.Range}   {type?.Name}" + (d.Note.Length > 0 ? " — " + d.Note : ""), bold: true), Tag = new DesignationItem(d, null, d.Range), Padding = new Thickness(8, 4, 8, 4) };
			_designations.Items.Add(li);
			foreach (var r in set.ResponsesTo(d.Id))
			{
				var rType = set.Type(r.TypeId);
				// A counter shows its range; an objection shows its basis and, if it has one, its
				// own range.
				var text = r.Kind == DesignationKind.Counter
					? $"Counter {r.Range}"
					: "Objection" + (r.Basis.Length > 0 ? ": " + r.Basis : "") + (r.Range is { } rr ? $" ({rr})" : "");
				if (r.Kind == DesignationKind.Objection)
				{
					var ruling = set.RulingOn(r.Id);
					// Objections also show their ruling, or that it is pending, with the excluded
					// part when the ruling gives one.
					text += " — " + (ruling is null ? "ruling pending" : DesignationRuling.Describe(ruling.Outcome) +
						(ruling.Excluded is { } e ? $" ({e} out)" : ""));
				}
				// A response without its own range points at the whole designation's range.
				_designations.Items.Add(new ListBoxItem { Content = Chip(rType?.Color ?? "#888888", text, indent: 16), Tag = new DesignationItem(d, r, r.Range ?? d.Range), Padding = new Thickness(8, 2, 8, 2) });
			}
		}
		if (set.Designations.Count == 0)
		{
			// Disabled and untagged, so the row handlers ignore it.
			_designations.Items.Add(new ListBoxItem
			{
				Content = new TextBlock { Text = "No designations yet. Select lines on the page, then use Designate (or right-click).", Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 290 },
				IsEnabled = false,
			});
		}
	}

	private void FillIssues()
	{
		// The previous pick is read before the items are cleared, so it can be restored
		// afterwards.
		var picked = (_issueFilter.SelectedItem as ComboBoxItem)?.Tag;
		_issueFilter.Items.Clear();
		_issueFilter.Items.Add(new ComboBoxItem { Content = "All notes and highlights", Tag = "all" });
		_issueFilter.Items.Add(new ComboBoxItem { Content = "Notes only", Tag = "notes" });
		_issueFilter.Items.Add(new ComboBoxItem { Content = "Highlights only", Tag = "highlights" });
		foreach (var issue in _project.Transcripts.Issues())
		{
			_issueFilter.Items.Add(new ComboBoxItem { Content = "Issue: " + issue.Name, Tag = issue.Id });
		}
		// Tags are boxed, so Equals is used; a boxed long issue id compares by value. When the
		// pick no longer exists the first choice is selected.
		_issueFilter.SelectedItem = _issueFilter.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, picked)) ?? _issueFilter.Items[0];
	}

	private void FillNotes()
	{
		// FillNotes can run through the filter's SelectionChanged before the first state exists.
		if (_state is null)
		{
			return;
		}
		var picked = (_issueFilter.SelectedItem as ComboBoxItem)?.Tag;
		var issues = _project.Transcripts.Issues().ToDictionary(i => i.Id, i => i.Name);
		_notes.Items.Clear();
		foreach (var note in _state.Notes)
		{
			// "all" and a null pick let every note through; "notes" drops highlights, "highlights"
			// keeps only them, and an issue id keeps notes tagged with it.
			if (picked is "notes" && note.IsHighlight) continue;
			if (picked is "highlights" && !note.IsHighlight) continue;
			if (picked is long id && !note.IssueIds.Contains(id)) continue;
			// Names of the note's issues that still exist; ids with no matching issue are left
			// out.
			var tags = string.Join(", ", note.IssueIds.Where(issues.ContainsKey).Select(i => issues[i]));
			var content = new StackPanel();
			// Highlights show the word Highlight in normal weight; notes show their text in bold.
			content.Children.Add(Chip(note.Color, $"{note.Range}   {(note.IsHighlight ? "Highlight" : note.Text)}", bold: !note.IsHighlight));
			if (tags.Length > 0)
			{
				content.Children.Add(new TextBlock { Text = tags, Foreground = Ui.Muted, Margin = new Thickness(12, 1, 0, 0), FontSize = 11.5 });
			}
			_notes.Items.Add(new ListBoxItem { Content = content, Tag = note, Padding = new Thickness(8, 4, 8, 4) });
		}
		// Checked after filtering, so a filter that hides everything also shows the placeholder.
		if (_notes.Items.Count == 0)
		{
			_notes.Items.Add(new ListBoxItem
			{
				Content = new TextBlock { Text = "Nothing here yet. Select lines, then Highlight or Note.", Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 290 },
				IsEnabled = false,
			});
		}
	}

	private void FillWords()
	{
		if (_wordIndex is null)
		{
			return;
		}
		// The filter is trimmed and lowercased and compared ordinally with the start of each key,
		// so " Obj" matches keys starting with "obj".
		var filter = _wordFilter.Text.Trim().ToLowerInvariant();
		_words.Items.Clear();
		foreach (var (word, places) in _wordIndex)
		{
			if (filter.Length > 0 && !word.StartsWith(filter, StringComparison.Ordinal))
			{
				continue;
			}
			_words.Items.Add(new ListBoxItem { Content = $"{word}   ({places.Count})", Tag = word, Padding = new Thickness(8, 1, 8, 1) });
			// The list stops at 3000 entries; words later in sort order appear only once the
			// filter narrows the list.
			if (_words.Items.Count >= 3000)
			{
				return;
			}
		}
	}

	// ---- Navigation ------------------------------------------------------

	public void Jump(LineRange range, bool select = true)
	{
		// Jump replaces the selection only when select is true, but always moves the current-line
		// marker to the range start, then repaints and updates the status.
		if (_state is null)
		{
			return;
		}
		if (select)
		{
			_state.Selection = range;
		}
		_state.Current = range.From;
		Redraw();
		UpdateStatus();
		// The scroll is posted at Loaded priority so the canvases rebuilt by Redraw have been laid
		// out before their positions are measured.
		if (IsLoaded)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The canvas that shows the page, or else the first canvas with a later page,
				// since page numbers can skip; past the last page nothing scrolls.
				var canvas = _canvases.FirstOrDefault(c => c.PagesShown.Contains(range.From.Page))
					?? _canvases.FirstOrDefault(c => c.PagesShown.Any(p => p >= range.From.Page));
				if (canvas is null)
				{
					return;
				}
				var y = canvas.TranslatePoint(new Point(0, canvas.LineTop(range.From)), _pagesPanel).Y + _pagesPanel.Margin.Top;
				_scroll.ScrollToVerticalOffset(Math.Max(0, y - 120));
			}), DispatcherPriority.Loaded);
		}
		else
		{
			// Not loaded yet: the same scroll is stored and RunPendingJump runs it once the
			// control is loaded.
			_pendingJump = () =>
			{
				var canvas = _canvases.FirstOrDefault(c => c.PagesShown.Contains(range.From.Page))
					?? _canvases.FirstOrDefault(c => c.PagesShown.Any(p => p >= range.From.Page));
				if (canvas is not null)
				{
					var y = canvas.TranslatePoint(new Point(0, canvas.LineTop(range.From)), _pagesPanel).Y + _pagesPanel.Margin.Top;
					_scroll.ScrollToVerticalOffset(Math.Max(0, y - 120));
				}
			};
		}
	}

	/// <summary>Run the jump that was waiting until we could see.</summary>
	private void RunPendingJump()
	{
		// The pending jump is cleared before it is posted, so it runs once; ContextIdle waits
		// until layout and rendering work has been processed.
		var jump = _pendingJump;
		if (jump is null)
		{
			return;
		}
		_pendingJump = null;
		Dispatcher.BeginInvoke(jump, DispatcherPriority.ContextIdle);
	}

	private void GoTo(string text)
	{
		// PageLine.TryParse is tried first; only if it fails is the text read as a bare page
		// number.
		text = text.Trim();
		var at = default(PageLine);
		if (PageLine.TryParse(text, out at))
		{
			Jump(new LineRange(at, at));
			return;
		}
		if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var page))
		{
			var first = _state!.PageNumbers.FirstOrDefault(p => p >= page);
			// FirstOrDefault gives 0 when no page is at or after the number, so that case falls
			// through to the message.
			if (first > 0)
			{
				Jump(new LineRange(new PageLine(first, 1), new PageLine(first, 1)), select: false);
				return;
			}
		}
		_status.Text = $"There's no page:line {text} in this transcript. Type a page (12) or a page and line (12:4).";
	}

	private void RunSearch(bool keepTab = false)
	{
		// Old hits are cleared first; an empty query just repaints without them and leaves the
		// hits list empty.
		var query = _search.Text.Trim();
		_hits.Items.Clear();
		_state!.Hits = [];
		_state.HitText = "";
		if (query.Length == 0)
		{
			Redraw();
			return;
		}
		// A null transcript id searches every transcript; at most 5000 hits are returned.
		var hits = _project.Transcripts.Search(query, _allTranscripts.IsChecked == true ? null : _id, 5000);
		var terms = TranscriptText.SearchTerms(query);
		// Only hits in this transcript are marked on the pages, and the first search term becomes
		// the hit text.
		_state.Hits = new HashSet<PageLine>(hits.Where(h => h.TranscriptId == _id).Select(h => h.At));
		_state.HitText = terms.Count > 0 ? terms[0] : "";
		foreach (var hit in hits)
		{
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = (hit.TranscriptId == _id ? "" : hit.Transcript + "  ") + hit.At, FontWeight = FontWeights.SemiBold });
			panel.Children.Add(new TextBlock { Text = ClipText(hit.Text.Trim(), 60), Foreground = Ui.Muted, FontSize = 11.5 });
			_hits.Items.Add(new ListBoxItem { Content = panel, Tag = hit, Padding = new Thickness(8, 3, 8, 3) });
		}
		if (hits.Count == 0)
		{
			_hits.Items.Add(new ListBoxItem { Content = new TextBlock { Text = "No lines with " + query + ".", Foreground = Ui.Muted }, IsEnabled = false });
		}
		if (!keepTab)
		{
			// Index 3 is the Search tab, once Exhibits is inserted at 1.
			_side.SelectedIndex = 3;
		}
		Redraw();
		// Jump to the first hit in this transcript.
		var first = hits.FirstOrDefault(h => h.TranscriptId == _id);
		if (first is not null)
		{
			Jump(new LineRange(first.At, first.At), select: false);
		}
		// Set after the Jump above, because Jump's UpdateStatus would overwrite the status text.
		_status.Text = $"{hits.Count:N0} line{(hits.Count == 1 ? "" : "s")} with {query}" + (_allTranscripts.IsChecked == true ? " in every transcript" : "");
	}

	/// <summary>Called from Find all: jump to a hit and flash it.</summary>
	public void ShowHit(PageLine at)
	{
		// Selects the one line of the hit and scrolls to it.
		Jump(new LineRange(at, at));
	}

	// ---- Page mouse ------------------------------------------------------

	private (TranscriptPageCanvas Page, PageLine At, int Column)? HitAt(MouseEventArgs e)
	{
		// Canvases that do not contain the point are skipped; the first canvas whose HitTest finds
		// a line gives the page:line and character column under the pointer.
		foreach (var canvas in _canvases)
		{
			var p = e.GetPosition(canvas);
			if (p.X < 0 || p.Y < 0 || p.X > canvas.ActualWidth || p.Y > canvas.ActualHeight)
			{
				continue;
			}
			if (canvas.HitTest(p) is { } hit)
			{
				return (canvas, hit.at, hit.column);
			}
		}
		return null;
	}

	/// <summary>The exhibit mention under a position, if any.</summary>
	private ExhibitMention? MentionAt(PageLine at, int column)
		=> _state!.Mentions.FirstOrDefault(m => m.At == at && column >= m.Column && column < m.Column + m.Length);

	private void Pages_MouseDown(object sender, MouseButtonEventArgs e)
	{
		// Focus goes to the view so that OnKey receives Escape, F3 and the Ctrl shortcuts
		// afterwards.
		Focus();
		if (HitAt(e) is not { } hit)
		{
			return;
		}
		// A marked exhibit opens with one click, the way it would in a document.
		if (Keyboard.Modifiers == ModifierKeys.None && e.ClickCount == 1)
		{
			if (MentionAt(hit.At, hit.Column) is { } mention)
			{
				MentionClicked(mention);
				e.Handled = true;
				return;
			}
			if (BatesAt(hit.At, hit.Column) is { } bates && BatesTarget(bates.Value) is not null)
			{
				OpenBates(bates);
				e.Handled = true;
				return;
			}
		}
		// Shift extends from the existing anchor, which stays where it was; any other click sets a
		// new anchor and selects just that line.
		if (Keyboard.Modifiers == ModifierKeys.Shift && _anchor is { } anchor)
		{
			_state!.Selection = LineRange.Of(anchor, hit.At);
		}
		else
		{
			_anchor = hit.At;
			_state!.Selection = new LineRange(hit.At, hit.At);
		}
		// Clears the current-line marker that Jump or the video left.
		_state!.Current = null;
		_dragging = true;
		// Capturing the mouse keeps move and release events coming to the panel while the pointer
		// is dragged outside it.
		_pagesPanel.CaptureMouse();
		Redraw();
		UpdateStatus();
	}

	private void Pages_MouseMove(object sender, MouseEventArgs e)
	{
		var hit = HitAt(e);
		if (hit is { } h)
		{
			var mention = MentionAt(h.At, h.Column);
			// A mention takes precedence; Bates numbers are only looked for where no mention is.
			var bates = mention is null ? BatesAt(h.At, h.Column) : null;
			var inWorkspace = bates is not null && BatesTarget(bates.Value) is not null;
			_pagesPanel.Cursor = mention is not null || inWorkspace ? Cursors.Hand : Cursors.IBeam;
			// Say where a click will take you.
			var key = mention is not null ? $"x{mention.At}:{mention.Column}" : bates is not null ? $"b{bates.At}:{bates.Column}" : null;
			if (key != _tipKey)
			{
				_tipKey = key;
				_pagesPanel.ToolTip = mention is not null ? new ToolTip { Content = MentionTip(mention) } :
					bates is not null ? new ToolTip { Content = BatesTip(bates) } : null;
			}
		}
		// Drags only while the button is still down, and skips the repaint when the range has not
		// changed, so small moves within a line cost nothing.
		if (_dragging && e.LeftButton == MouseButtonState.Pressed && _anchor is { } anchor && hit is { } h2)
		{
			var range = LineRange.Of(anchor, h2.At);
			if (_state!.Selection == range)
			{
				return;
			}
			_state.Selection = range;
			Redraw();
			UpdateStatus();
		}
	}

	private void Pages_RightClick(object sender, MouseButtonEventArgs e)
	{
		if (HitAt(e) is not { } hit)
		{
			return;
		}
		// Right-clicking outside the selection makes a new one there.
		if (_state!.Selection is not { } sel || !sel.Contains(hit.At))
		{
			_anchor = hit.At;
			_state.Selection = new LineRange(hit.At, hit.At);
			Redraw();
			UpdateStatus();
		}
		// The mention under the pointer, if any, puts that exhibit's Open and Link items on the
		// menu.
		var menu = LinesMenu(MentionAt(hit.At, hit.Column));
		menu.PlacementTarget = _pagesPanel;
		menu.IsOpen = true;
		e.Handled = true;
	}

	private void OnKey(object sender, KeyEventArgs e)
	{
		// Modifiers must be exactly Control, so Ctrl+Shift+G and similar combinations pass
		// through.
		var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
		if (ctrl && e.Key == Key.G) { _goto.Focus(); _goto.SelectAll(); e.Handled = true; }
		else if (ctrl && e.Key == Key.F) { _search.Focus(); _search.SelectAll(); e.Handled = true; }
		else if (ctrl && e.Key == Key.C && _state!.Selection is not null && !_goto.IsKeyboardFocused && !_search.IsKeyboardFocused) { CopyWithCite(); e.Handled = true; }
		else if (e.Key == Key.F3 && !_search.IsKeyboardFocused) { StepMention(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); e.Handled = true; }
		else if (e.Key == Key.Escape)
		{
			// Escape clears the selection only when there is one, so it does not repaint for
			// nothing.
			if (_state!.Selection is not null)
			{
				_state.Selection = null;
				Redraw();
				UpdateStatus();
			}
		}
	}

	// ---- Menus and ribbon ------------------------------------------------

	/// <summary>What the mark and note commands can act on, with the same menu at hand.</summary>
	private ContextMenu LinesMenu(ExhibitMention? mention)
	{
		// Built anew for each right-click, so its enabled items and lists match the current
		// selection.
		var menu = new ContextMenu();

		var selection = _state!.Selection;
		// Highlighting runs straight up to the colour, without a dialog.
		var highlight = new MenuItem { Header = "Highlight" };
		// The items are taken from a throwaway menu; each is removed from it first because a WPF
		// element can have only one logical parent, and ToList keeps the removal from changing the
		// collection being enumerated.
		foreach (var item in HighlightMenu().Items.OfType<MenuItem>().ToList())
		{
			((ContextMenu)item.Parent).Items.Remove(item);
			highlight.Items.Add(item);
		}
		menu.Items.Add(highlight);
		menu.Items.Add(Ui.MenuItem("Add a note…", AddNote, "A note on these lines, with issue tags"));
		// Offered only with a video player and a selection; playback starts at the selection's
		// first line.
		if (_player is not null && selection is { } from)
			menu.Items.Add(Ui.MenuItem("Play from here", () => PlayFrom(from.From), "The video from the first of these lines"));
		menu.Items.Add(new Separator());

		var designate = new MenuItem { Header = "Designate as" };
		foreach (var item in DesignateMenu().Items.OfType<MenuItem>().ToList())
		{
			((ContextMenu)item.Parent).Items.Remove(item);
			designate.Items.Add(item);
		}
		menu.Items.Add(designate);

		if (selection is { } sel)
		{
			// Counter targets are the designations overlapping the selection plus up to three that
			// start at or before it, nearest first, with duplicates removed.
			var designations = _state.Set.Designations.Where(d => d.Range.Overlaps(sel)).ToList();
			var earlier = _state.Set.Designations.Where(d => d.Range.From <= sel.From)
				.OrderByDescending(d => d.Range.From).Take(3).ToList();
			var counterable = designations.Concat(earlier).Distinct().ToList();
			var counter = new MenuItem { Header = "Counter-designate, answering", IsEnabled = counterable.Count > 0 };
			foreach (var d in counterable)
			{
				counter.Items.Add(Ui.MenuItem(DescribeDesignation(d), () => AddResponse(d, DesignationKind.Counter, sel)));
			}
			menu.Items.Add(counter);

			var objectable = _state.Set.Designations.Where(d => d.Range.Overlaps(sel)).ToList();
			var objection = new MenuItem { Header = "Object to", IsEnabled = objectable.Count > 0 };
			foreach (var d in objectable)
			{
				// When the selection is exactly the designation's range the objection gets no
				// range of its own and covers the whole designation; otherwise it is limited to
				// the selection.
				objection.Items.Add(Ui.MenuItem(DescribeDesignation(d), () => AddResponse(d, DesignationKind.Objection, d.Range == sel ? null : sel)));
			}
			menu.Items.Add(objection);

			// When the selection itself is marked, it can be unmarked or unsaid.
			var own = _state.Set.Designations.Where(d => d.Range.Overlaps(sel)).ToList();
			if (own.Count > 0)
			{
				var remove = new MenuItem { Header = "Remove the designation" };
				foreach (var d in own)
				{
					remove.Items.Add(Ui.MenuItem(DescribeDesignation(d), () => RemoveDesignation(d)));
				}
				menu.Items.Add(remove);
			}

			// The label counts the notes and highlights that overlap the selection, and the action
			// deletes each of them.
			var notes = _state.Notes.Where(n => n.Range.Overlaps(sel)).ToList();
			if (notes.Count > 0)
			{
				menu.Items.Add(Ui.MenuItem(notes.Count == 1 ? (notes[0].IsHighlight ? "Remove the highlight" : "Remove the note") : $"Remove {notes.Count} highlights and notes here", () =>
				{
					foreach (var n in notes) { _project.Transcripts.DeleteNote(n.Id); }
					Reload();
				}));
			}
		}

		menu.Items.Add(new Separator());
		// The mention under the pointer, or else every mention on the selected lines;
		// AddExhibitItems keeps one per exhibit.
		var matches = mention is not null ? new List<ExhibitMention> { mention } :
			_state.Selection is { } selection2 ? _state.Mentions.Where(x => selection2.Contains(x.At)).ToList() : [];
		AddExhibitItems(menu, matches);
		menu.Items.Add(Ui.MenuItem("Copy with page:line cite", CopyWithCite, "Copies the words with the cite after them"));
		return menu;
	}

	/// <summary>
	/// Used as the label in the counter, objection and removal menus and in the removal dialog.
	/// </summary>
	private string DescribeDesignation(Designation d) => $"{d.Range}  ({_state!.Set.Type(d.TypeId)?.Name})";

	private ContextMenu HighlightMenu()
	{
		var menu = new ContextMenu();
		// One entry per highlight colour, each with a swatch of that colour as its icon.
		foreach (var (name, color) in TranscriptDialogs.HighlightColors)
		{
			var item = Ui.MenuItem(name, () => Highlight(color));
			item.Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), CornerRadius = new CornerRadius(2) };
			menu.Items.Add(item);
		}
		return menu;
	}

	private ContextMenu DesignateMenu()
	{
		var menu = new ContextMenu();
		// Only designation-kind types get a direct entry; counter and objection types are reached
		// through responses instead.
		foreach (var type in _project.Transcripts.Types().Where(t => t.Kind == DesignationKind.Designation))
		{
			var item = Ui.MenuItem(type.Name, () => Designate(type.Id), "Designate the selected lines for " + type.Name);
			item.Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type.Color)), CornerRadius = new CornerRadius(2) };
			menu.Items.Add(item);
		}
		menu.Items.Add(new Separator());
		menu.Items.Add(Ui.MenuItem("Choose the type and lines…", () => Designate(null)));
		menu.Items.Add(Ui.MenuItem("Designation types…", () =>
		{
			// Types can change names and colours, so the whole view reloads after the dialog.
			TranscriptDialogs.Types(Owner!, _project);
			Reload();
		}));
		return menu;
	}

	private ContextMenu DesignationItemMenu(DesignationItem item)
	{
		var menu = new ContextMenu();
		menu.Items.Add(Ui.MenuItem("Go to it", () => Jump(item.Range)));
		// A row without a response is a designation and offers change, counter, object and remove;
		// a row with a response offers change, removal and, for objections, a ruling.
		if (item.Response is null && item.Designation is { } d)
		{
			menu.Items.Add(Ui.MenuItem("Change…", () =>
			{
				if (TranscriptDialogs.Designation(Owner!, _project, d.Range, d.TypeId, d.Note, true) is { } result)
				{
					// The dialog returns the type, range and note as a tuple, which goes to the
					// store in that order.
					_project.Transcripts.UpdateDesignation(d.Id, result.Item1, result.Item2, result.Item3);
					Reload();
				}
			}));
			menu.Items.Add(Ui.MenuItem("Counter-designate…", () => AddResponse(d, DesignationKind.Counter, null)));
			menu.Items.Add(Ui.MenuItem("Object…", () => AddResponse(d, DesignationKind.Objection, null)));
			menu.Items.Add(new Separator());
			menu.Items.Add(Ui.MenuItem("Remove", () => RemoveDesignation(d), "Removes it with its counters, objections and rulings"));
		}
		else if (item.Response is { } r && item.Designation is { } parent)
		{
			menu.Items.Add(Ui.MenuItem("Change…", () =>
			{
				if (TranscriptDialogs.Response(Owner!, _project, parent, r.Kind, r.Range, r) is { } result)
				{
					_project.Transcripts.UpdateResponse(r.Id, result.Item1, result.Item2, result.Item3, result.Item4);
					Reload();
				}
			}));
			if (r.Kind == DesignationKind.Objection)
			{
				menu.Items.Add(Ui.MenuItem("Record the ruling…", () =>
				{
					// A cancelled dialog returns nothing and changes nothing.
					if (TranscriptDialogs.Ruling(Owner!, r, _state!.Set.RulingOn(r.Id)) is not (var outcome, var excluded, var basis, var text))
					{
						return;
					}
					// A pending outcome with no basis clears any stored ruling instead of storing
					// an empty one.
					if (outcome == RulingOutcome.Pending && basis.Length == 0)
					{
						_project.Transcripts.ClearRuling(r.Id);
					}
					else
					{
						_project.Transcripts.SetRuling(r.Id, outcome, excluded, basis, text);
					}
					Reload();
				}));
			}
			menu.Items.Add(new Separator());
			menu.Items.Add(Ui.MenuItem("Remove", () =>
			{
				_project.Transcripts.DeleteResponse(r.Id);
				Reload();
			}));
		}
		return menu;
	}

	/// <summary>True when there are lines selected, otherwise explains.</summary>
	private bool NeedSelection(out LineRange sel)
	{
		// On false it shows an explanation and sets sel to its default value, which callers do not
		// use.
		if (_state!.Selection is { } s)
		{
			sel = s;
			return true;
		}
		sel = default;
		IdDialog.Show(Owner!, IdDialogKind.Information, "Select some lines first", "Click a line on the page (drag or Shift+click for more), then try again.");
		return false;
	}

	private void Highlight(string color)
	{
		if (!NeedSelection(out var sel))
		{
			return;
		}
		// A highlight is a note with empty text and a colour.
		_project.Transcripts.AddNote(_id, sel, "", color);
		Reload();
	}

	private void AddNote()
	{
		if (!NeedSelection(out var sel))
		{
			return;
		}
		// Cancelling the dialog leaves everything as it was.
		if (TranscriptDialogs.Note(Owner!, _project, sel, null) is not (var text, var color, var issues))
		{
			return;
		}
		_project.Transcripts.AddNote(_id, sel, text, color, issues);
		Reload();
		FillIssues();
	}

	private void EditNote(TranscriptNote note)
	{
		// The note's own range is passed to the dialog; only text, colour and issues are updated.
		if (TranscriptDialogs.Note(Owner!, _project, note.Range, note) is not (var text, var color, var issues))
		{
			return;
		}
		_project.Transcripts.UpdateNote(note.Id, text, color, issues);
		Reload();
	}

	/// <summary>With a type, designates straight away; without, asks which type and lines.</summary>
	private void Designate(long? typeId)
	{
		// With no selection the method only explains and returns.
		if (!NeedSelection(out var sel))
		{
			return;
		}
		if (typeId is { } id)
		{
			_project.Transcripts.AddDesignation(_id, id, sel);
		}
		else
		{
			if (TranscriptDialogs.Designation(Owner!, _project, sel, null, "", false) is not (var type, var range, var note))
			{
				return;
			}
			_project.Transcripts.AddDesignation(_id, type, range, note);
		}
		// Switches to the Designations tab so the new entry shows in its list.
		_side.SelectedIndex = 0;
		Reload();
	}

	private void AddResponse(Designation d, DesignationKind kind, LineRange? range)
	{
		// The dialog gets the designation and a proposed range, and returns the type, range, basis
		// and text that are stored.
		if (TranscriptDialogs.Response(Owner!, _project, d, kind, range, null) is not (var type, var itsRange, var basis, var text))
		{
			return;
		}
		_project.Transcripts.AddResponse(d.Id, type, kind, itsRange, basis, text);
		_side.SelectedIndex = 0;
		Reload();
	}

	private void RemoveDesignation(Designation d)
	{
		// Confirmation is asked only when the designation has responses; button 0 is Remove, and
		// any other answer cancels.
		var responses = _state!.Set.ResponsesTo(d.Id).Count();
		if (responses > 0 && IdDialog.Show(Owner!, IdDialogKind.Question, "Remove the designation?",
			$"{DescribeDesignation(d)} has {responses} counter{(responses == 1 ? "" : "s")} or objection{(responses == 1 ? "" : "s")}; they go too.",
			"Remove", null, "Cancel") != 0)
		{
			return;
		}
		_project.Transcripts.DeleteDesignation(d.Id);
		Reload();
	}

	// ---- Exhibits --------------------------------------------------------

	/// <summary>Link the exhibit named on the selected lines, asking what to open.</summary>
	private void LinkSelectedExhibit()
	{
		// Links the first mention whose line lies in the selection.
		if (!NeedSelection(out var sel))
		{
			return;
		}
		if (_state!.Mentions.FirstOrDefault(m => sel.Contains(m.At)) is not { } mention)
		{
			IdDialog.Show(Owner!, IdDialogKind.Information, "No exhibit on these lines", "Select a line that mentions an exhibit (like \"Exhibit 12\"), or pick one on the Exhibits tab.");
			return;
		}
		LinkExhibit(mention);
	}

	/// <summary>The selection with a page:line cite after it, as the parties cite their transcripts.</summary>
	private void CopyWithCite()
	{
		// The selected lines with trailing spaces removed, one per line, then the cite; the
		// deponent part is the last word of the deponent field, empty if the field is blank.
		if (_state!.Selection is not { } sel)
		{
			return;
		}
		var text = string.Join(Environment.NewLine, _lines.Where(l => sel.Contains(l.At)).Select(l => l.Text.TrimEnd()));
		var deponent = _state.Transcript.Deponent.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
		var cite = $"({deponent} Dep. {sel})";
		// ExternalException means the clipboard could not be opened; the method then returns
		// without setting the status.
		try { Clipboard.SetText(text + Environment.NewLine + cite); }
		catch (System.Runtime.InteropServices.ExternalException) { return; }
		_status.Text = $"Copied {sel} with the cite {cite}.";
	}

	/// <summary>Load a newer electronic version of this transcript and remap its pages.</summary>
	private void LoadCorrected()
	{
		// Choose a file, fall back to a readable copy if it is locked, read it, ask for import
		// options, then load it as the new version and reload with rebuilt pages.
		var dlg = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Load the corrected transcript",
			Filter = "Transcripts|*.txt;*.asc;*.prn;*.ami;*.trn;*.ptf;*.xmptf;*.pcf;*.lef;*.xmef;*.zip;*.xml;*.dvt;*.ptx;*.v1|All files|*.*",
		};
		if (dlg.ShowDialog(Owner) != true)
		{
			return;
		}
		var path = dlg.FileName;
		if (TranscriptFiles.IsLocked(path))
		{
			var readable = TranscriptFiles.FindReadableCopy(path);
			if (readable is null)
			{
				IdDialog.Show(Owner!, IdDialogKind.Information, "This transcript file is locked", TranscriptFiles.Locked(path).Message);
				return;
			}
			// Button 0 is Use it; anything else cancels.
			if (IdDialog.Show(Owner!, IdDialogKind.Question, "This transcript file is locked",
				"This transcript file is locked by the court reporter's software. A readable copy is in the same folder: " + Path.GetFileName(readable) + ". Use it?",
				"Use it", null, "Cancel") != 0)
			{
				return;
			}
			path = readable;
		}

		try
		{
			var transcripts = TranscriptReader.Read(path);
			var options = TranscriptDialogs.ImportOptions(Owner!, path, transcripts.FirstOrDefault()!);
			if (options is null)
			{
				return;
			}
			// The new lines replace the old ones in the store, so the Reload must rebuild to read
			// them and redraw the pages.
			var (report, _) = TranscriptLoader.LoadCorrected(_project, _id, path, options);
			Reload(rebuild: true);
			TranscriptChanged?.Invoke();
			TranscriptDialogs.RemapReport(Owner!, report);
		}
		catch (Exception ex) when (ex is TranscriptImportException or IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			IdDialog.Show(Owner!, IdDialogKind.Problem, "The corrected transcript couldn't be loaded", ex.Message);
		}
	}

	/// <summary>Load a sync file's times for the lines this transcript has.</summary>
	private void LoadSync()
	{
		var dlg = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Load a sync file",
			Filter = "Sync files|*.xml;*.dvt;*.xmptf;*.txt;*.ami|All files|*.*",
		};
		if (dlg.ShowDialog(Owner) != true)
		{
			return;
		}
		try
		{
			// Returns how many lines got a time, out of how many, and any warnings, which are
			// added to the message.
			var (matched, lines, warnings) = TranscriptLoader.LoadSync(_project, _id, dlg.FileName);
			// A rebuild is needed so the new times reach the status timing and the player through
			// UpdateVideo.
			Reload(rebuild: true);
			IdDialog.Show(Owner!, IdDialogKind.Information, "Sync loaded", $"{matched:N0} of {lines:N0} lines now have a video time." +
				(warnings.Count > 0 ? "\n\n" + string.Join("\n", warnings) : ""));
		}
		catch (Exception ex) when (ex is TranscriptImportException or IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			IdDialog.Show(Owner!, IdDialogKind.Problem, "The sync file couldn't be loaded", ex.Message);
		}
	}

	/// <summary>The transcript's details (deponent, date, volume, case), kept when changed.</summary>
	private void EditDetails()
	{
		// The dialog returns true only when something was saved; then the view reloads and
		// listeners are told.
		if (_state is null || !TranscriptDialogs.Details(Owner!, _project, _state.Transcript)) return;
		Reload();
		TranscriptChanged?.Invoke();
	}

	/// <summary>Take this transcript out of the workspace.</summary>
	private void RemoveTranscript()
	{
		// Button 0 is Remove. After deleting, Reload finds the transcript missing and replaces the
		// view with a message.
		if (IdDialog.Show(Owner!, IdDialogKind.Warning, "Remove this transcript?",
			_state!.Transcript.Title + " and its notes, designations and exhibit links come out of the workspace. Change history can put it back.",
			"Remove", null, "Cancel") != 0)
		{
			return;
		}
		_project.Transcripts.Delete(_id);
		TranscriptChanged?.Invoke();
		Reload();
	}

	private void ImportDesignations()
	{
		var dlg = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Import designations",
			Filter = "Designation files|*.csv;*.xlsx;*.txt|All files|*.*",
		};
		if (dlg.ShowDialog(Owner) != true)
		{
			return;
		}
		try
		{
			// The import reports counts of designations, counters, objections and rulings plus any
			// notes, all shown in the dialog.
			var result = DesignationFile.Import(_project, _id, dlg.FileName);
			Reload();
			_side.SelectedIndex = 0;
			IdDialog.Show(Owner!, IdDialogKind.Information, "Designations imported", $"{result.Designations:N0} designations, {result.Counters:N0} counters, {result.Objections:N0} objections and {result.Rulings:N0} rulings." +
				(result.Notes.Count > 0 ? "\n\n" + string.Join("\n", result.Notes) : ""));
		}
		catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			IdDialog.Show(Owner!, IdDialogKind.Problem, "The designations couldn't be imported", ex.Message);
		}
	}

	private void ExportDesignations()
	{
		var dlg = new Microsoft.Win32.SaveFileDialog
		{
			Title = "Export designations",
			Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
			FileName = SafeName(_state!.Transcript.Title + " designations"),
		};
		if (dlg.ShowDialog(Owner) != true)
		{
			return;
		}
		try
		{
			// The workspace branding is resolved for the export; the returned row count goes into
			// the Saved message.
			var rows = DesignationFile.Export(_project, _id, dlg.FileName, WorkspaceBranding.Resolve(_project));
			Saved(dlg.FileName, $"{rows:N0} rows saved.");
		}
		catch (IOException ex)
		{
			IdDialog.Show(Owner!, IdDialogKind.Problem, "The file couldn't be saved", ex.Message);
		}
	}

	/// <summary>Choose which, then save.</summary>
	private void SaveReport(string kind)
	{
		// Kind is "designations", "annotated" or anything else for the exhibit index; the chosen
		// extension picks the filter and file name.
		if (TranscriptDialogs.Report(Owner!, kind) is not { } choice)
		{
			return;
		}
		var name = kind == "designations" ? choice.Options.Name : kind == "annotated" ? "Annotated transcript" : "Exhibit index";
		var dlg = new Microsoft.Win32.SaveFileDialog
		{
			Title = "Save the report",
			FileName = SafeName(_state!.Transcript.Title + " " + name) + choice.Extension,
			Filter = choice.Extension == ".xlsx" ? "Excel workbook (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
		};
		if (dlg.ShowDialog(Owner) != true)
		{
			return;
		}
		try
		{
			// The wait cursor is cleared in the finally block as well, so it is reset whether the
			// report succeeds or throws.
			Mouse.OverrideCursor = Cursors.Wait;
			var count = kind switch
			{
				"designations" => TranscriptReports.DesignationReport(_project, _id, dlg.FileName, choice.Options),
				"annotated" => TranscriptReports.AnnotatedTranscript(_project, _id, dlg.FileName, choice.Annotated),
				_ => TranscriptReports.ExhibitIndex(_project, _id, dlg.FileName),
			};
			Mouse.OverrideCursor = null;
			Saved(dlg.FileName, kind == "annotated" ? $"{count:N0} pages." : kind == "exhibits" ? $"{count:N0} exhibits." : $"{count:N0} rows.");
		}
		catch (IOException ex)
		{
			Mouse.OverrideCursor = null;
			IdDialog.Show(Owner!, IdDialogKind.Problem, "The report couldn't be saved", ex.Message + " Close it if it's open in another program, then try again.");
		}
		finally
		{
			Mouse.OverrideCursor = null;
		}
	}

	private void Saved(string path, string what)
	{
		// Button 0 opens the file with its associated program through the shell; Win32Exception,
		// for example when nothing is associated, is ignored.
		if (IdDialog.Show(Owner!, IdDialogKind.Information, "Saved", Path.GetFileName(path) + ": " + what, "Open it", null, "Close") == 0)
		{
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
			catch (System.ComponentModel.Win32Exception) { }
		}
	}

	private static string SafeName(string name)
		=> string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

	// ---- Video -----------------------------------------------------------

	/// <summary>Stand the video player above the tools, or put it away.</summary>
	private void UpdateVideo()
	{
		// The player is created on the first synced Reload and removed when sync disappears;
		// either way its lines are reloaded each time.
		if (_state!.Transcript.HasSync && _player is null)
		{
			_player = new TranscriptVideo(_project, _id);
			// Reacts only when the playing line changes: it moves the current-line marker and, if
			// the player is set to follow, scrolls there without touching the selection.
			_player.LinePlaying += at =>
			{
				if (_state.Current != at)
				{
					_state.Current = at;
					Redraw();
					if (_player.Follow)
					{
						Jump(new LineRange(at, at), select: false);
					}
				}
			};
			_video.Content = _player;
		}
		else if (!_state.Transcript.HasSync)
		{
			_video.Content = null;
			_player = null;
		}
		_player?.Reload(_lines);
	}

	/// <summary>Start the Listen button once, then play from a line.</summary>
	public void PlayFrom(PageLine at) => _player?.PlayFrom(at);

	// ---- Exhibits --------------------------------------------------------

	private TabItem ExhibitsTab()
	{
		// The filter and summary above the list, the stepper below it.
		var filters = new DockPanel { Margin = new Thickness(10, 8, 10, 4) };
		// The filter and summary sit above the list, the stepper below it, and the list fills what
		// is left because it is added last to the DockPanel.
		filters.Children.Add(_exhibitFilter);
		_exhibitFilter.TextChanged += (_, _) => FillExhibits();
		var head = new StackPanel { Children = { filters, _exhibitSummary } };

		var prev = new Button { Content = "◀", Width = 30, Height = 26, ToolTip = "Previous mention (Shift+F3)" };
		var next = new Button { Content = "▶", Width = 30, Height = 26, ToolTip = "Next mention (F3)" };
		prev.Click += (_, _) => StepMention(-1);
		next.Click += (_, _) => StepMention(1);
		var stepper = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		stepper.Children.Add(prev);
		stepper.Children.Add(_exhibitStep);
		stepper.Children.Add(next);
		var footer = new StackPanel();
		footer.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(230, 232, 235)) });
		footer.Children.Add(new DockPanel { Margin = new Thickness(10, 6, 10, 8), Children = { stepper } });
		var pane = new DockPanel();
		DockPanel.SetDock(head, Dock.Top);
		pane.Children.Add(head);
		DockPanel.SetDock(footer, Dock.Bottom);
		pane.Children.Add(footer);
		pane.Children.Add(_exhibits);

		ScrollViewer.SetHorizontalScrollBarVisibility(_exhibits, ScrollBarVisibility.Disabled);
		// With nothing picked the counter is cleared; picking a different exhibit than the stepper
		// follows jumps to its first mention at or after where it was marked. Re-selecting the
		// same exhibit, as FillExhibits does, leaves the stepper where it is.
		_exhibits.SelectionChanged += (_, _) =>
		{
			NotifyRibbon();
			var picked = SelectedExhibit;
			if (picked is null)
			{
				UpdateStep(null);
			}
			else if (_stepAt?.Key != picked.Key)
			{
				ShowMention(picked, FirstIndex(picked));
			}
		};
		// Double-click opens a linked exhibit, or starts linking when it is not linked.
		_exhibits.MouseDoubleClick += (_, _) =>
		{
			if (SelectedExhibit is { } picked)
				OpenExhibit(picked);
		};
		_exhibits.PreviewMouseRightButtonUp += (_, e) =>
		{
			var item = FindItem(e.OriginalSource);
			if (item?.Tag is not ExhibitEntry exhibit)
			{
				return;
			}
			item.IsSelected = true;
			var menu = new ContextMenu();
			// Open and Unlink are offered only for linked exhibits; the Go to item appears only
			// when the exhibit has a marked place.
			if (exhibit.Link is { IsLinked: true })
			{
				menu.Items.Add(Ui.MenuItem("Open beside the transcript", () => OpenExhibit(exhibit)));
			}
			menu.Items.Add(Ui.MenuItem(exhibit.Link is { IsLinked: true } ? "Link to something else…" : "Link…", () => LinkExhibit(exhibit)));
			if (exhibit.Link is { IsLinked: true })
			{
				menu.Items.Add(Ui.MenuItem("Unlink", () => UnlinkExhibit(exhibit)));
			}
			menu.Items.Add(Ui.MenuItem("Description…", () => EditDescription(exhibit)));
			if (exhibit.FirstMarked is { } marked)
			{
				menu.Items.Add(Ui.MenuItem($"Go to where it was marked ({marked})", () => Jump(new LineRange(marked, marked))));
			}
			item.ContextMenu = menu;
			menu.IsOpen = true;
			e.Handled = true;
		};

		// Kept so FillExhibits can put the count in the header and FollowOnTab can switch to the
		// tab.
		return _exhibitsTab = new TabItem { Header = "Exhibits", Content = pane, Padding = new Thickness(8, 3, 8, 3) };
	}

	/// <summary>
	/// Null when nothing is selected or the selected row is the placeholder.
	/// </summary>
	private ExhibitEntry? SelectedExhibit
		=> (_exhibits.SelectedItem as ListBoxItem)?.Tag as ExhibitEntry;

	private ExhibitEntry? EntryFor(string key)
		=> _catalog.FirstOrDefault(e => e.Key == key);

	/// <summary>The first mention at or after where the exhibit was marked, falling back to the first of all.</summary>
	private static int FirstIndex(ExhibitEntry e)
	{
		// With mentions at 5:1, 12:10 and 20:2 and the exhibit marked at 12:3, the first mention
		// at or after 12:3 is at index 1; without a mark, or with none after it, index 0.
		if (e.Mentions.Count == 0)
		{
			return 0;
		}
		if (e.FirstMarked is { } marked)
		{
			var after = e.Mentions.ToList().FindIndex(m => m.At >= marked);
			if (after >= 0)
			{
				return after;
			}
		}
		return 0;
	}

	/// <summary>Fill the Exhibits tab, keeping the picked exhibit.</summary>
	private void FillExhibits()
	{
		// The catalog is refetched and the picked key read before the list is cleared, so the same
		// exhibit can be selected again.
		_catalog = _project.Transcripts.ExhibitCatalog(_id, _lines);
		var picked = SelectedExhibit?.Key;
		var filter = _exhibitFilter.Text.Trim();
		_exhibits.Items.Clear();
		foreach (var exhibit in _catalog)
		{
			// A row is kept when its name or description contains the filter, its badge equals it,
			// or its linked document id contains it, all ignoring case.
			if (filter.Length > 0 && !exhibit.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
				&& !exhibit.Badge.Equals(filter, StringComparison.OrdinalIgnoreCase)
				&& !exhibit.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)
				&& exhibit.Link?.DocId.Contains(filter, StringComparison.OrdinalIgnoreCase) != true)
			{
				continue;
			}
			var item = new ListBoxItem { Content = ExhibitRow(exhibit), Tag = exhibit, Padding = new Thickness(8, 5, 8, 5) };
			_exhibits.Items.Add(item);
			if (exhibit.Key == picked)
			{
				item.IsSelected = true;
			}
		}
		var linked = _catalog.Count(e => e.Link is { IsLinked: true });
		// The summary counts the whole catalog, not only the rows the filter leaves.
		_exhibitSummary.Text = _catalog.Count == 0 ? "" :
			$"{_catalog.Count:N0} exhibit{(_catalog.Count == 1 ? "" : "s")}  ·  {linked:N0} linked  ·  {_catalog.Sum(e => e.Mentions.Count):N0} mentions";
		if (_catalog.Count == 0)
		{
			_exhibits.Items.Add(new ListBoxItem
			{
				Content = new TextBlock
				{
					Text = "No exhibits are mentioned (looked for words like \"Exhibit 12\" and \"Defense Exhibit 4\").",
					Foreground = Ui.Muted,
					TextWrapping = TextWrapping.Wrap,
					MaxWidth = 290,
				},
				IsEnabled = false,
			});
		}
		if (_exhibitsTab is not null)
		{
			_exhibitsTab.Header = _catalog.Count == 0 ? "Exhibits" : $"Exhibits ({_catalog.Count})";
		}
		// Refreshes the counter for the reselected exhibit, then always rebuilds the ribbon
		// through the forList path.
		UpdateStep();
		NotifyRibbon(forList: true);
	}

	/// <summary>One exhibit on the Exhibits tab: its badge, name, description, where it's marked and what it opens.</summary>
	private FrameworkElement ExhibitRow(ExhibitEntry e)
	{
		// Two columns: a 46-pixel badge, teal when linked and gray otherwise, and the text stack
		// beside it.
		var linked = e.Link is { IsLinked: true };
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
		grid.ColumnDefinitions.Add(new ColumnDefinition());

		var badge = new Border
		{
			Background = linked ? Teal : GraySoft,
			CornerRadius = new CornerRadius(4),
			Height = 26,
			MinWidth = 36,
			Margin = new Thickness(0, 1, 8, 0),
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			Padding = new Thickness(4, 0, 4, 0),
			Child = new TextBlock
			{
				Text = e.Badge,
				FontWeight = FontWeights.SemiBold,
				Foreground = linked ? Brushes.White : Ui.Brush("TextStrong"),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			},
		};
		grid.Children.Add(badge);

		var text = new StackPanel();
		text.Children.Add(new TextBlock { Text = e.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
		if (e.Description.Length > 0)
		{
			text.Children.Add(new TextBlock { Text = e.Description, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12, ToolTip = e.Description });
		}
		// The facts line gives the marked place when known, the mention count and the Bates range
		// when present.
		var facts = new List<string>();
		if (e.FirstMarked is { } marked)
		{
			facts.Add($"Marked {marked}");
		}
		facts.Add($"{e.Mentions.Count:N0} mention{(e.Mentions.Count == 1 ? "" : "s")}");
		if (e.Bates.Length > 0)
		{
			facts.Add(e.Bates);
		}
		text.Children.Add(new TextBlock { Text = string.Join("  ·  ", facts), Foreground = Ui.Muted, FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });

		var opens = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
		if (linked)
		{
			opens.Inlines.Add(new Run("Opens ") { Foreground = Ui.Muted });
			opens.Inlines.Add(new Run(LinkTarget(e.Link!)) { Foreground = Teal, FontWeight = FontWeights.SemiBold });
			// A link that is not for the whole workspace is flagged as belonging to this
			// transcript only.
			if (!e.Link!.ForWholeWorkspace)
			{
				opens.Inlines.Add(new Run("  (this transcript only)") { Foreground = Ui.Muted });
			}
		}
		else
		{
			opens.Inlines.Add(new Run("Not linked") { Foreground = Amber });
		}
		text.Children.Add(opens);
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		return grid;
	}

	/// <summary>Whether the file is an image, which the viewer shows as a page.</summary>
	private static bool IsImage(string path) => Path.GetExtension(path).ToLowerInvariant()
		is ".tif" or ".jpg" or ".png" or ".bmp" or ".gif" or ".tiff" or ".jpeg";

	/// <summary>A file that isn't in the workspace, opened as a one-file document.</summary>
	private static Document FileDocument(string path)
	{
		// A file outside the workspace becomes a document with one native file; image files also
		// get a page, so the viewer can show them as a page.
		var doc = new Document(Path.GetFileName(path));
		doc.Files.Add(new LinkedFile(FileKind.Native, path));
		if (IsImage(path))
		{
			doc.Pages.Add(new Core.Model.Page { Identifier = Path.GetFileNameWithoutExtension(path), ImagePath = path });
		}
		return doc;
	}

	/// <summary>Open the document a Bates number is in, at its page.</summary>
	private void OpenBates(BatesMention b)
	{
		// Looks the number up through the cache; the page shown is 1-based, so PageIndex 2 reads
		// "page 3" and PageIndex 0 names no page.
		var owner = BatesTarget(b.Value);
		if (owner is null)
		{
			IdDialog.Show(Owner!, IdDialogKind.Information, b.Value + " isn't in this workspace", "No page or document in this workspace has that Bates number.");
			return;
		}
		var doc = _project.Documents.Find(owner.DocId);
		if (doc is null)
		{
			return;
		}
		ShowInViewer(doc, b.Value + "  ·  " + owner.DocId + (owner.PageIndex > 0 ? $", page {owner.PageIndex + 1}" : ""), owner.PageIndex, native: false);
	}

	/// <summary>Bates numbers looked up in the workspace, found once each.</summary>
	private readonly Dictionary<string, BatesTarget?> _batesTargets = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Null results are cached too, so a number missing from the workspace is looked up only once
	/// per Reload; keys ignore case.
	/// </summary>
	private BatesTarget? BatesTarget(string value)
	{
		if (_batesTargets.TryGetValue(value, out var cached))
		{
			return cached;
		}
		var found = _project.Transcripts.FindBates(value);
		_batesTargets[value] = found;
		return found;
	}

	/// <summary>The document an exhibit opens, beside the transcript.</summary>
	private void ShowInViewer(Document doc, string title, int page, bool native)
	{
		// The viewer, its title bar and close button are built on first use; closing only
		// collapses the two document columns, leaving the viewer in place for next time.
		if (_viewer is null)
		{
			_viewer = new ViewerPanel();
			var docTop = new DockPanel { Height = 32, Background = new SolidColorBrush(Color.FromRgb(246, 247, 248)) };
			var close = Ui.GlyphButton("", "Close the document", false, 10);
			close.Click += (_, _) => { _docColumn.Width = new GridLength(0); _docSplitColumn.Width = new GridLength(0); };
			close.Margin = new Thickness(0, 0, 6, 0);
			DockPanel.SetDock(close, Dock.Right);
			docTop.Children.Add(close);
			docTop.Children.Add(_docTitle);
			_docHost.Child = Chrome(docTop, _viewer);
		}
		_docTitle.Text = title;
		// A closed or very narrow pane, under 100 pixels, is opened to 560 with its splitter; a
		// wider one keeps the width the user dragged it to.
		if (_docColumn.Width.Value < 100.0)
		{
			_docColumn.Width = new GridLength(560);
			_docSplitColumn.Width = new GridLength(5);
		}
		_viewer.ShowDocument(doc);
		// Native files open on the viewer's native tab; otherwise a page above 0 is shown, and
		// page 0 leaves the document at its start.
		if (native)
		{
			_viewer.ShowNativeTab();
		}
		else if (page > 0)
		{
			_viewer.GoToPage(page);
		}
	}

	/// <summary>
	/// A link belongs to a mention when both page:line and column match exactly.
	/// </summary>
	private ExhibitLink? LinkOn(ExhibitMention m)
		=> _state!.Links.FirstOrDefault(l => l.At == m.At && l.Column == m.Column);

	/// <summary>
	/// Same column test as for exhibit mentions, against the Bates numbers the state found on the
	/// lines.
	/// </summary>
	private BatesMention? BatesAt(PageLine at, int column)
		=> _state!.Bates.FirstOrDefault(b => b.At == at && column >= b.Column && column < b.Column + b.Length);

	/// <summary>A single click on an exhibit: open what it's linked to, or link it.</summary>
	private void MentionClicked(ExhibitMention m)
	{
		// A linked mention opens and is followed on the Exhibits tab; an unlinked one gets a small
		// menu at the pointer with the exhibit's name as a disabled header.
		if (LinkOn(m) is { IsLinked: true } link)
		{
			OpenLink(link, Core.Transcripts.ExhibitFinder.Name(m.Label));
			FollowOnTab(m);
			return;
		}
		var menu = new ContextMenu { PlacementTarget = _pagesPanel, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
		var entry = EntryOrNew(m);
		menu.Items.Add(new System.Windows.Controls.MenuItem { Header = entry.Name + (entry.Description.Length > 0 ? ": " + ClipText(entry.Description, 50) : ""), IsEnabled = false });
		menu.Items.Add(Ui.MenuItem("Link…", () => LinkExhibit(entry), "Link it once; every mention opens it"));
		menu.Items.Add(Ui.MenuItem("Show it on the Exhibits tab", () => FollowOnTab(m)));
		menu.IsOpen = true;
	}

	/// <summary>Point the Exhibits tab at a mention, so its Link, Unlink and Description buttons work.</summary>
	private void FollowOnTab(ExhibitMention m)
	{
		// Switches to the Exhibits tab, then points the stepper at this mention; a mention not
		// found in the entry's list counts as index 0.
		if (_exhibitsTab is not null)
		{
			_side.SelectedItem = _exhibitsTab;
		}
		if (EntryFor(m.Key) is not { } picked)
		{
			return;
		}
		var index = picked.Mentions.ToList().FindIndex(x => x.At == m.At && x.Column == m.Column);
		_stepAt = (picked.Key, Math.Max(0, index));
		SelectExhibit(picked.Key);
		UpdateStep();
	}

	/// <summary>The catalog entry for a mention, or a new one holding just that mention.</summary>
	private ExhibitEntry EntryOrNew(ExhibitMention m)
		=> EntryFor(m.Key) ?? new ExhibitEntry(m.Key, m.Label, "", "", null, null, [m], null);

	/// <summary>
	/// Name, description, where it was marked, the mention count when more than one, and what a
	/// click will open or that it is not linked.
	/// </summary>
	private object MentionTip(ExhibitMention m)
	{
		var entry = EntryOrNew(m);
		var link = LinkOn(m);
		var panel = new StackPanel { MaxWidth = 340 };
		panel.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold });
		if (entry.Description.Length > 0)
		{
			panel.Children.Add(new TextBlock { Text = entry.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
		}
		var bits = new List<string>();
		if (entry.FirstMarked is { } marked)
		{
			bits.Add($"Marked at {marked}");
		}
		if (entry.Mentions.Count > 1)
		{
			bits.Add($"{entry.Mentions.Count:N0} mentions");
		}
		if (bits.Count > 0)
		{
			panel.Children.Add(new TextBlock { Text = string.Join("  ·  ", bits), Foreground = Ui.Muted, Margin = new Thickness(0, 2, 0, 0) });
		}
		if (link is { IsLinked: true })
		{
			// Page counts are shown only for links to workspace documents; file links give 0 and
			// show no count.
			var pages = link.DocumentId is not null ? _project.Documents.Find(link.DocId)?.Pages.Count ?? 0 : 0;
			panel.Children.Add(new TextBlock
			{
				Text = "Opens " + LinkTarget(link) + (pages > 0 ? $" ({pages:N0} page{(pages == 1 ? "" : "s")})" : ""),
				Foreground = Teal, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
			});
			panel.Children.Add(new TextBlock { Text = "Click to open it beside the transcript.", Foreground = Ui.Muted });
		}
		else
		{
			panel.Children.Add(new TextBlock { Text = "Not linked. Click to link it.", Foreground = Amber, Margin = new Thickness(0, 6, 0, 0) });
		}
		return panel;
	}

	private object BatesTip(BatesMention b)
	{
		// The tooltip says where the number is in the workspace, or that no page has it.
		var owner = BatesTarget(b.Value);
		var panel = new StackPanel { MaxWidth = 320 };
		panel.Children.Add(new TextBlock { Text = b.Value, FontWeight = FontWeights.SemiBold });
		panel.Children.Add(owner is null
			? new TextBlock { Text = "No page in this workspace has this Bates number.", Foreground = Ui.Muted }
			: new TextBlock { Text = "In " + owner.DocId + (owner.PageIndex > 0 ? $", page {owner.PageIndex + 1}" : "") + ". Click to open it beside the transcript.", Foreground = Teal, TextWrapping = TextWrapping.Wrap });
		return panel;
	}

	/// <summary>Open and Link menu entries for up to four exhibits mentioned on the selected lines.</summary>
	private void AddExhibitItems(ContextMenu m, IReadOnlyList<ExhibitMention> mentions)
	{
		// One entry per exhibit key, at most four, so a selection naming many exhibits keeps the
		// menu short.
		foreach (var mention in mentions.GroupBy(x => x.Key).Select(g => g.First()).Take(4))
		{
			var name = Core.Transcripts.ExhibitFinder.Name(mention.Label);
			var link = LinkOn(mention);
			if (link is { IsLinked: true })
			{
				m.Items.Add(Ui.MenuItem($"Open {name} ({LinkTarget(link)})", () => OpenLink(link, name)));
				m.Items.Add(Ui.MenuItem($"Link {name} to something else…", () => LinkExhibit(mention)));
			}
			else
			{
				m.Items.Add(Ui.MenuItem($"Link {name}…", () => LinkExhibit(mention)));
			}
		}
	}

	/// <summary>The transcript's commands on the ribbon; rebuilt when NotifyRibbon says what they rest on changed.</summary>
	public IReadOnlyList<RibbonAction> RibbonActions()
	{
		// When turns a command off by giving the ribbon a null action: selection-based commands
		// need lines, the rest only a loaded state.
		bool lines = _state?.Selection is not null;
		bool open = _state is not null;
		Action? When(bool ok, Action run) => ok ? run : null;
		return
		[
			new RibbonAction(Find, "Go to", "\uE8AD", "Go to a page, or page:line (Ctrl+G)", When(open, () => { _goto.Focus(); _goto.SelectAll(); })),
			new RibbonAction(Find, "Find", "\uE721", "Find words in this transcript or every one (Ctrl+F)", When(open, () => { _search.Focus(); _search.SelectAll(); })),
			new RibbonAction(Find, "Next mention", "\uE72A", "The next place the exhibit is mentioned (F3)", When(open, () => StepMention(1))),
			new RibbonAction(Find, "Previous mention", "\uE72B", "The place before (Shift+F3)", When(open, () => StepMention(-1))),
			new RibbonAction(View, _condensed ? "One page" : "4 up", "\uE8A9", _condensed ? "One page to a sheet" : "Four pages to a sheet, like a condensed transcript",
				When(open, () => _condensedToggle.IsChecked = !_condensed), true),
			new RibbonAction(Mark, "Highlight", "\uE7E6", "Highlight the selected lines", null, true,
				[.. TranscriptDialogs.HighlightColors.Select(c => new RibbonAction(Mark, c.Name, "\uE7E6", "Highlight the selected lines " + c.Name, When(lines, () => Highlight(c.Color))))]),
			new RibbonAction(Mark, "Note", "\uE70B", "A note on the selected lines, with issue tags", When(lines, AddNote), true),
			new RibbonAction(Mark, "Designate", "\uE8EC", "Designate the selected lines", null, true, DesignateItems(lines)),
			new RibbonAction(Mark, "Designation types", "\uE713", "The sides and colours designations are made in",
				When(open, () => { TranscriptDialogs.Types(Owner!, _project); Reload(); })),
			new RibbonAction(Mark, "Copy with cite", "\uE8C8", "Copies the selected words with the page:line cite after them", When(lines, CopyWithCite)),
			new RibbonAction(Exhibit, "Link exhibit", "\uE71B", "Link the exhibit named on the selected lines to what it opens", When(lines, LinkSelectedExhibit), true),
			new RibbonAction(Exhibit, "Link all", "\uE71B", "Link every exhibit of this transcript at once", null, false, open ? BulkLinkItems() : []),
			new RibbonAction(Reports, "Designation report", "\uE9F9", "The designations, counters, objections and rulings", When(open, () => SaveReport("designations")), true),
			new RibbonAction(Reports, "Annotated transcript", "\uE8A5", "The transcript with its highlights, notes and designations", When(open, () => SaveReport("annotated"))),
			new RibbonAction(Reports, "Exhibit index", "\uE8FD", "Every exhibit and where it is mentioned", When(open, () => SaveReport("exhibits"))),
			new RibbonAction(Reports, "Export designations", "\uE898", "Save the designations as Excel or CSV", When(open, ExportDesignations)),
			new RibbonAction(Reports, "Import designations", "\uE896", "Bring in designations from Excel, CSV or text", When(open, ImportDesignations)),
			new RibbonAction(Transcript, "Load corrected", "\uE8E5", "Load a newer version of this transcript and move the marks onto it", When(open, LoadCorrected)),
			new RibbonAction(Transcript, "Details", "\uE70F", "Who it's of, when it was taken, the volume and the case", When(open, EditDetails)),
			new RibbonAction(Transcript, "Load sync", "\uE714", "Load the video times of the lines", When(open, LoadSync)),
			new RibbonAction(Transcript, "Remove", "\uE74D", "Take this transcript out of the workspace", When(open, RemoveTranscript)),
		];
	}

	/// <summary>Asks the ribbon to rebuild when something its commands rest on has changed, and always after the exhibit
	/// list is filled again (forList), since its menus are made from it.</summary>
	private void NotifyRibbon(bool forList = false)
	{
		// Compares selection presence, title, condensed mode, sync and whether exhibits exist with
		// the last values; unchanged values skip the rebuild unless forList is set.
		var now = (_state?.Selection is not null, _state?.Transcript.Title ?? "", _condensed, _state?.Transcript.HasSync ?? false, _catalog.Count > 0);
		if (!forList && _ribbonState == now)
		{
			return;
		}
		_ribbonState = now;
		RibbonActionsHub.Changed();
	}

	/// <summary>
	/// Each designation-kind type gets a command that needs a selection; the final Choose entry
	/// stays enabled and relies on NeedSelection to explain.
	/// </summary>
	private IReadOnlyList<RibbonAction> DesignateItems(bool lines)
	{
		var items = new List<RibbonAction>();
		foreach (var type in _project.Transcripts.Types().Where(t => t.Kind == DesignationKind.Designation))
		{
			var type1 = type;
			items.Add(new RibbonAction(Mark, type.Name, "\uE8EC", "Designate the selected lines for " + type.Name, lines ? () => Designate(type1.Id) : null));
		}
		items.Add(new RibbonAction(Mark, "Choose the type and lines…", "\uE8EC",
			"Pick the side and the page:lines", () => Designate(null)));
		return items;
	}

	/// <summary>
	/// The source string passed to BulkLink is "field:" followed by a field name (empty for the
	/// pick-a-field entry), "stamps", "folder" or "bates".
	/// </summary>
	private IReadOnlyList<RibbonAction> BulkLinkItems()
	{
		var items = new List<RibbonAction>();
		foreach (var field in _project.Transcripts.ExhibitFields())
		{
			items.Add(new RibbonAction(Exhibit, "From the " + field + " field…", "\uE71B",
				"A document whose " + field + " says 12 is Exhibit 12", () => BulkLink("field:" + field)));
		}
		items.Add(new RibbonAction(Exhibit, "From another field…", "\uE71B", "Pick the field that holds exhibit numbers", () => BulkLink("field:")));
		items.Add(new RibbonAction(Exhibit, "From exhibit stamps", "\uE71B", "Documents stamped with an exhibit number", () => BulkLink("stamps")));
		items.Add(new RibbonAction(Exhibit, "From a folder of exhibit files…", "\uE71B", "Files named like Exhibit 12.pdf, Ex 12 - letter.pdf or PX012.pdf", () => BulkLink("folder")));
		items.Add(new RibbonAction(Exhibit, "From the Bates numbers in the reporter's index", "\uE71B", "The document with the Bates number the index gives", () => BulkLink("bates")));
		return items;
	}

	/// <summary>
	/// Document links show their document id, file links just the file name.
	/// </summary>
	private static string LinkTarget(ExhibitLink link)
		=> link.DocumentId is null ? Path.GetFileName(link.FilePath) : link.DocId;

	/// <summary>F3 and shift+F3: each mention of the exhibit, wrapping at the ends.</summary>
	private void StepMention(int delta)
	{
		// Steps the selected exhibit, or the one the stepper follows; the index wraps at both
		// ends, so with 5 mentions stepping back from index 0 gives ((-1 % 5) + 5) % 5 = 4.
		var exhibit = SelectedExhibit ?? (_stepAt is { } at ? EntryFor(at.Key) : null);
		if (exhibit is null || exhibit.Mentions.Count == 0)
		{
			return;
		}
		// A different exhibit than the one followed starts at its first mention at or after where
		// it was marked.
		var index = _stepAt?.Key == exhibit.Key ? _stepAt.Value.Index + delta : FirstIndex(exhibit);
		ShowMention(exhibit, ((index % exhibit.Mentions.Count) + exhibit.Mentions.Count) % exhibit.Mentions.Count);
	}

	private void ShowMention(ExhibitEntry e, int index)
	{
		// The stepper is set before the list selection changes, so the SelectionChanged handler
		// sees the same key and does not jump again.
		_stepAt = (e.Key, index);
		if (e.Mentions.Count > 0)
		{
			// Only the shown mention's line is a hit, with its label as hit text; the jump scrolls
			// without changing the selection.
			var mention = e.Mentions[Math.Clamp(index, 0, e.Mentions.Count - 1)];
			_state!.Hits = [mention.At];
			_state.HitText = mention.Label;
			Jump(new LineRange(mention.At, mention.At), select: false);
		}
		if (SelectedExhibit?.Key != e.Key)
		{
			SelectExhibit(e.Key);
		}
		UpdateStep(e);
	}

	/// <summary>The counter beside the stepper.</summary>
	private void UpdateStep(ExhibitEntry? shown = null)
	{
		// "3 of 7" when the stepper follows this exhibit, "7 mentions" otherwise, and empty with
		// no exhibit or no mentions.
		var e = shown ?? SelectedExhibit;
		_exhibitStep.Text = e is not null && e.Mentions.Count > 0
			? (_stepAt?.Key == e.Key ? $"{_stepAt.Value.Index + 1} of {e.Mentions.Count}" : $"{e.Mentions.Count} mentions")
			: "";
	}

	/// <summary>Link the selected exhibit to a document in the workspace, or to a file on disk.</summary>
	private void LinkExhibit(ExhibitMention m) => LinkExhibit(EntryOrNew(m));

	private void LinkExhibit(ExhibitEntry e)
	{
		// The whole-workspace choice is offered only when the workspace holds more than one
		// transcript.
		var transcriptCount = _project.Transcripts.All().Count;
		if (TranscriptDialogs.LinkExhibit(Owner!, _project, e, transcriptCount > 1) is not { } result)
		{
			return;
		}
		// Either way this transcript's own links for the exhibit are cleared first, so the old and
		// new links do not both apply.
		if (result.WholeWorkspace)
		{
			// One link for everything in the workspace, stored by name rather than by place.
			_project.Transcripts.ClearTranscriptLinks(_id, e.Key);
			_project.Transcripts.LinkWorkspaceExhibit(e.Label, result.RowId, result.FilePath, true);
		}
		else
		{
			_project.Transcripts.ClearTranscriptLinks(_id, e.Key);
			if (e.Mentions.Count > 0)
			{
				// Per-transcript links go on each mention of the exhibit here; a chosen file is
				// also stored as a workspace link by label.
				_project.Transcripts.LinkExhibit(_id, e.Mentions, result.RowId, true);
			}
			if (result.FilePath.Length > 0)
			{
				_project.Transcripts.LinkWorkspaceExhibit(e.Label, null, result.FilePath, true);
			}
		}
		Reload();
		_status.Text = $"{e.Name} now opens {(result.FilePath.Length > 0 ? Path.GetFileName(result.FilePath) : result.DocId)} at every mention" +
			(result.WholeWorkspace && transcriptCount > 1 ? ", in every transcript" : "") + ".";
		// Open it at once, so the link can be seen working.
		if (EntryFor(e.Key) is { Link: { IsLinked: true } link } entry)
		{
			OpenLink(link, entry.Name);
		}
		SelectExhibit(e.Key);
	}

	/// <summary>
	/// Selects the first row with the key and scrolls it into view; nothing happens if the filter
	/// has hidden it.
	/// </summary>
	private void SelectExhibit(string key)
	{
		foreach (ListBoxItem item in _exhibits.Items)
		{
			if (item.Tag is ExhibitEntry exhibit && exhibit.Key == key)
			{
				item.IsSelected = true;
				_exhibits.ScrollIntoView(item);
				return;
			}
		}
	}

	private void UnlinkExhibit(ExhibitEntry e)
	{
		// Does nothing for an exhibit that is not linked.
		if (e.Link is not { IsLinked: true } link)
		{
			return;
		}
		if (link.ForWholeWorkspace)
		{
			// Asks only when other transcripts share the workspace link; with one transcript the
			// link is removed at once.
			if (_project.Transcripts.All().Count > 1 &&
				IdDialog.Show(Owner!, IdDialogKind.Question, "Unlink " + e.Name + "?",
					e.Name + " is linked for every transcript in this workspace. Unlinking it takes the link off every mention of it, in every transcript.",
					"Unlink", null, "Cancel") != 0)
			{
				return;
			}
			_project.Transcripts.UnlinkWorkspaceExhibit(e.Key);
		}
		else
		{
			_project.Transcripts.ClearTranscriptLinks(_id, e.Key);
		}
		Reload();
		_status.Text = $"{e.Name} is no longer linked.";
	}

	private void EditDescription(ExhibitEntry e)
	{
		var form = new TranscriptForm(Owner, "Describe " + e.Name,
			"Shown on the Exhibits tab, in the exhibit index and on reports, in every transcript. Leave it blank to use the court reporter's description.", "Save", 520);
		// The description is stored by the exhibit's label, so it applies wherever that label is
		// mentioned.
		var box = form.Row("Description", TranscriptForm.Box(e.Description, true));
		if (!form.ShowForm())
		{
			return;
		}
		_project.Transcripts.SetExhibitDescription(e.Label, box.Text);
		Reload();
	}

	/// <summary>Link many exhibits at once, from the chosen source.</summary>
	private void BulkLink(string source)
	{
		// With an empty catalog there is nothing to match, so the dialog is not opened.
		if (_catalog.Count == 0)
		{
			IdDialog.Show(Owner!, IdDialogKind.Information, "No exhibits to link", "This transcript doesn't mention any exhibits.");
			return;
		}
		var matches = TranscriptDialogs.BulkLinkExhibits(Owner!, _project, _catalog, source);
		// A cancelled dialog or no matches leaves every link as it was.
		if (matches is not { Count: > 0 })
		{
			return;
		}
		// This transcript's own links give way to the workspace ones.
		foreach (var m in matches)
		{
			_project.Transcripts.ClearTranscriptLinks(_id, m.Key);
		}
		// Stores the matches as workspace links and returns how many were stored, which the status
		// reports.
		var stored = _project.Transcripts.LinkWorkspaceExhibits(matches);
		Reload();
		_status.Text = $"Linked {stored:N0} exhibit{(stored == 1 ? "" : "s")}. Every mention of them opens what it's linked to.";
	}

	/// <summary>Open what an exhibit is linked to, or link it if there's nothing yet.</summary>
	private void OpenExhibit(ExhibitEntry e)
	{
		// Opens a linked exhibit beside the transcript; an unlinked one goes to the link dialog
		// instead.
		if (e.Link is { IsLinked: true } link)
		{
			OpenLink(link, e.Name);
		}
		else
		{
			LinkExhibit(e);
		}
	}

	// A link is resolved from the mention at its place, which holds the exhibit's label.
	private void OpenDocument(ExhibitLink link)
		=> OpenLink(link, ExhibitFinder.Name(_state!.Mentions.FirstOrDefault(m => m.At == link.At && m.Column == link.Column)?.Label ?? ""));

	private void OpenLink(ExhibitLink link, string name)
	{
		// A document link needs a document still in the workspace and a file link needs the file
		// to exist; otherwise the user is told to link it again.
		if (link.DocumentId is not null)
		{
			var doc = link.DocId.Length > 0 ? _project.Documents.Find(link.DocId) : null;
			if (doc is null)
			{
				IdDialog.Show(Owner!, IdDialogKind.Information, "Document not found", name + " was linked to a document that's no longer in the workspace. Link it again.");
				return;
			}
			ShowInViewer(doc, name + "  ·  " + link.DocId, 0, native: false);
		}
		else if (link.FilePath.Length > 0)
		{
			if (!File.Exists(link.FilePath))
			{
				IdDialog.Show(Owner!, IdDialogKind.Information, "File not found", name + " opens " + link.FilePath + ", which isn't there any more. Link it again.");
				return;
			}
			// Images open as a page in the viewer; any other file opens on the native tab.
			ShowInViewer(FileDocument(link.FilePath), name + "  ·  " + Path.GetFileName(link.FilePath), 0, native: !IsImage(link.FilePath));
		}
		// A link with a place in this transcript also scrolls there, without selecting.
		if (link.At.Page > 0)
		{
			Jump(new LineRange(link.At, link.At), select: false);
		}
	}

	/// <summary>
	/// A Designations list row: Response is null for the designation itself, and Range is where Go
	/// to lands.
	/// </summary>
	private sealed record DesignationItem(Designation Designation, DesignationResponse? Response, LineRange Range);
}
