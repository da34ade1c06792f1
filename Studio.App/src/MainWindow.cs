/*
 * Sets up the main ribbon window and builds the "Mass actions" launcher that sits beside the
 * document count. The constructor creates the collections and search-bar controls, runs
 * InitializeComponent, hooks the shared start screens, viewer and side panels, and ties closing
 * the window to closing the project. BuildActionDock puts a launcher chip right after TotalText in
 * its StackPanel, and UpdateActionDock shows the chip only while rows are loaded. Each chip's
 * tooltip comes from DockTip, which turns a shortcut string from KeysFor into keycaps drawn by
 * Keycap. DocumentsInFront reports whether the documents grid is what the person is looking at.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Studio.Core.Storage;
using Ui = Studio.App.Pages.Ui;

namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    /// <summary>
    /// Holds the strip that BuildActionDock inserts after TotalText; it stays null if TotalText's
    /// parent is not a StackPanel, and UpdateActionDock then does nothing.
    /// </summary>
    private StackPanel _launcher;
    private Button _launcherActions;
    private Popup _actionPanel;
    private AnalyticsJob _analyticsJob;
    private const string BarKey = "analytics:neardupe_bar";
    private EventLogWindow _eventLog;
    private bool _browserChanging;
    private const string NewFolderMark = " (new)";
    private Popup _choicePopup;
    private const string ClawbacksKey = "Clawbacks";
    private bool _clawbackRunning;
    private List<ColorRule> _colorRules;
    private int _dupQuery;
    private bool _docsChromeBuilt;
    private readonly List<Button> _browserTabs;
    private bool _conditionsOpen;
    /// <summary>
    /// Index of the mass-action scope, set by PickScope together with _massScopePicked, so a picked
    /// scope of 0 can be told apart from one never picked.
    /// </summary>
    private int _massScope;
    private bool _massScopePicked;
    private DispatcherTimer _dropHintTimer;
    private bool _explorerChanging;
    private DocumentSummary _propsSummary;
    private readonly Dictionary<string, TreeViewItem> _explorerKinds;
    private Fluent.ToggleButton _propertiesToggle;
    private readonly List<Border> _paneMarks;
    private readonly List<Button> _paneButtons;
    private ExplorerView _explorerView;
    private readonly List<(ExplorerView, Border)> _explorerSwitch;
    private TreeViewItem _savedSearchesNode;
    private Action<TreeViewItem> _savedSearchesFill;
    private const string FindKey = "\u0001find";
    private bool _filterOff;
    private string _findText;
    private System.Threading.CancellationTokenSource _footerCancel;
    internal const string DocumentRowsFormat = "Begdocs.DocumentRows";
    private Point? _rowDragStart;
    private DataGridRow _rowDragRow;
    private bool _rowDragKeptSelection;
    private TreeViewItem _folderDropTarget;
    private TreeViewItem _foldersNode;
    private long? _currentFolderId;
    private ColumnInfo _menuColumn;
    private readonly List<FilterState> _filterHistory;
    private const int FilterHistoryDepth = 15;
    private const string GroupKey = "\u0001group";
    private readonly List<ColumnInfo> _groupBy;
    private bool _groupByCount;
    private bool _groupsUpdating;
    private int _groupQuery;
    private readonly Dictionary<string, FilterNode> _headerFilters;
    private const int HeaderFilterMax = 1000;
    private const string FunnelGlyph = "\uE71C";
    private string _headerFilterClosedFor;
    private string _headerFilterColumn;
    private bool _headerFilterHooked;
    private (long, long)? _historyUndo;
    private string _homeTab = "All";
    private string _homeView;
    private readonly Dictionary<string, Border> _homeItems;
    private ContentControl _homeBody;
    private ContentControl _homeSide;
    private StackPanel _homeNav;
    private TextBlock _homeTitle;
    private TextBlock _homeStatus;
    private string _homePicked;
    private bool _homeBuilt;
    private const string ClientTab = "Client:";
    private Grid _homeGrid;
    private TextBox _homeGoBox;
    private TextBlock _homeGoHint;
    private Popup _homeGoPopup;
    private ListBox _homeGoList;
    private Border _homeDetails;
    private Window _viewerWindow;
    private readonly List<Window> _reviewWindows;
    private CodingLayoutEditor _builder;
    private readonly HashSet<long> _liveRows;
    private bool _liveAll;
    private bool _liveBusy;
    private DispatcherTimer _liveTimer;
    private const string ReviewKey = "Review";
    private List<NavPage> _pages;
    private string _page;
    private string _itemTitle;
    private DispatcherTimer _jobsTimer;
    private bool _shellHooked;
    private Fluent.RibbonContextualTabGroup _objectTools;
    private Fluent.RibbonTabItem _objectTab;
    private bool _objectRibbonQueued;
    private object _objectRibbonPage;
    private const string Docs = "Documents";
    private const string Proc = "Processing";
    private const string Find = "Searching";
    private const string Img = "Images & Productions";
    private const string Rev = "Review";
    private const string Set = "Setup";
    private bool _placementTracked;
    private const string PrivilegeLogKey = "PrivilegeLog";
    private readonly Dictionary<long, JobState> _jobStates;
    private string _jobStatesFor;
    private string _jobReload;
    private Action _refreshProfiles;
    private readonly HashSet<ViewerPanel> _layerHooked;
    private const string SettingsKey = "ProjectSettings";
    private string _settingsSection;
    private StackPanel _settingsList;
    private Border _settingsHost;
    private const string ExhibitsKey = "Exhibits";
    private const double RailWide = 178d;
    private const double RailNarrow = 50d;
    private RailObject _rail;
    private readonly Dictionary<RailObject, List<(TabItem, bool)>> _railTabs;
    private readonly Dictionary<RailObject, TabItem> _railSelected;
    private readonly List<RailSpot> _railBack;
    private readonly Dictionary<RailObject, RailItem> _railItems;
    private bool _railSwitching;
    private bool _railCountsQueued;
    private Border _railPane;
    private ColumnDefinition _railColumn;
    private TextBlock _railCollapseGlyph;
    private Dictionary<string, RailObject> _railMap;
    private List<ExhibitRow> _exhibitRows;
    private string _exhibitView;
    private RailLinkData _railLinks;
    private WrapPanel _chipStrip;
    private DockPanel _docPropsHost;
    private WorkspaceLock _lock;
    private Border _accessBar;
    private TextBlock _accessText;
    private Button _accessButton;
    private DispatcherTimer _accessTimer;
    private ControlRequest _asking;
    private DateTime _askedAt;
    private bool _answering;
    private readonly Dictionary<FrameworkElement, (bool, object)> _switchedOff;
    private const string ReceivedKey = "ReceivedProductions";
    private const string ReceivedGlyph = "\uE896";
    private ReceivedPick _receivedPick;
    private bool _receivedChecking;
    private CodingPanel _coding;
    private ColumnDefinition _codingColumn;
    private ColumnDefinition _codingSplitterColumn;
    private Fluent.ToggleButton _codingToggle;
    private double _codingWidth;
    private (string, IReadOnlyCollection<long>)? _toolScope;
    private double _codingWidenedTo;
    private bool _reviewMode;
    private bool _reviewAttached;
    private TabItem _reviewTab;
    private Grid _reviewGrid;
    private Border _reviewBar;
    private readonly List<(UIElement, Visibility)> _reviewHidden;
    private (GridLength, GridLength, GridLength, double, bool, bool) _beforeReview;
    private TextBlock _reviewDocText;
    private TextBox _reviewIndexBox;
    private TextBlock _reviewCountText;
    private Button _reviewViewerButton;
    private Button _reviewCodingButton;
    private Button _reviewBackButton;
    private bool _reviewHooked;
    private bool _ribbonReady;
    private string _lastSearch;
    private const string RecentKey = "search_bar_recent";
    private const string SyntaxKey = "search_bar_syntax";
    private const int RecentCount = 10;
    /// <summary>
    /// Help text for the search bar's query syntax: an opening line, then one example per line with
    /// what it matches. The closing note separates ~ (word forms) from % (close spellings).
    /// </summary>
    internal const string SyntaxHelp = "Type words, then press Enter.\ncontract AND (price OR cost)    + and - work too: +contract -draft\n\"wire transfer\"    words typed next to each other are a phrase too; put OR between them for either word\nproposal w/3 terms    within 3 words (pre/3: in that order; not w/3: not that close)\n\"due diligence\"~5    the words within 5 words of each other, any order\nnegotiat*  b?nana    wildcards\napply~    word forms: applies, applied, applying\nba%nana    close spellings: each % lets one letter differ\n#smith    sounds like: smyth, smithe\ncustodian:smith    author contains (smith OR jones)\namount:[100 TO 500]    sent:[2020-01-01 TO *]    ranges, * for an open end\nNote: ~ after a word means its other forms, not a close spelling. For close spellings use %.";
    private readonly ComboBox _barScope;
    private readonly ComboBox _barTerms;
    private readonly TextBlock _barProblem;
    private Button _barGo;
    private Project _barProject;
    private Border _seatBar;
    private TextBlock _seatText;
    private DispatcherTimer _seatRetry;
    private bool _toldNoSeat;
    private bool _askingSeat;
    private const string SavedSearchPrefix = "Saved search: ";
    private const string ShortMessagesKey = "ShortMessages";
    private const string ShortMessagesGlyph = "\uE8BD";
    private MessagePick _messagePick;
    private TabControl _sideTabs;
    private ColumnDefinition _sideColumn;
    private ColumnDefinition _sideSplitColumn;
    private GridSplitter _sideSplitter;
    private Border _splitHint;
    private Point _dragStart;
    private TabItem _dragTab;
    private const string TranscriptsKey = "Transcripts";
    private const string TranscriptGlyph = "\uE8BD";
    private TreeViewItem _transcriptsNode;
    private const string BinderFolderName = "Trial binders";
    private const string BinderOwnChoice = "The binder's choice";
    private bool _startDone;
    private readonly DispatcherTimer _updateTimer;
    private Button _homeUpdateBadge;
    private object _fileTabHeader;
    private ComboBox _viewPicker;
    private bool _viewPickerBusy;
    private string _viewName;
    private FilterNode _viewFilter;
    private Border _viewEditor;
    private const string DefaultViewName = "All columns";
    private const string LastViewKey = "last_view";
    private string _searchView;
    private readonly Dictionary<string, ProducedVolume> _producedVolumes;
    private readonly HashSet<string> _producedReading;
    private bool _viewerTabsHooked;
    /// <summary>
    /// Standard file-dialog filter: the text before the bar is shown to the person, and the pattern
    /// after it limits the files listed.
    /// </summary>
    private const string ViewFilter = "Column sets (*.idview)|*.idview";
    private Studio.Core.Workspaces.Workspace _workspace;
    /// <summary>
    /// File-dialog filter whose one entry lists two extensions separated by a semicolon, so files
    /// of either kind are offered under the same description.
    /// </summary>
    private const string ProjectFilter = "Begdocs workspace (*.begwb)|*.begwb;*.idwb";
    private List<ColumnDef> _columns;
    private bool _systemShown;
    private VirtualRows _rows;
    private HashSet<long> _checked;
    private GridSort _sort;
    private int _extensionIndex;
    private FilterNode _filter;
    private bool _includeFamilies;
    private readonly Dictionary<string, FilterNode> _quick;
    private readonly Dictionary<string, string> _quickText;
    private readonly DispatcherTimer _quickTimer;
    private IReadOnlyDictionary<long, long> _familyRoots;
    private long _total;
    private double _viewerWidth;
    private bool _settingViewer;
    private bool _viewerSplitterHooked;
    private bool _rebinding;
    private long? _selectedRowId;
    private const string PracticeKey = "practice";
    private (string, string)? _scriptBackup;
    private DateTime _scriptBackupAt;
    private double _panelWidth;

    public MainWindow()
    {
        // The readonly collections are created before InitializeComponent, so any handler that
        // runs while the XAML loads already finds them.
        _browserTabs = new List<Button>();
        _explorerKinds = new Dictionary<string, TreeViewItem>();
        _paneMarks = new List<Border>();
        _paneButtons = new List<Button>();
        _explorerSwitch = new List<(ExplorerView, Border)>();
        _filterHistory = new List<FilterState>();
        _groupBy = new List<ColumnInfo>();
        _headerFilters = new Dictionary<string, FilterNode>();
        _homeItems = new Dictionary<string, Border>();
        _reviewWindows = new List<Window>();
        _liveRows = new HashSet<long>();
        _jobStates = new Dictionary<long, JobState>();
        _layerHooked = new HashSet<ViewerPanel>();
        _railTabs = new Dictionary<RailObject, List<(TabItem, bool)>>();
        _railSelected = new Dictionary<RailObject, TabItem>();
        _railBack = new List<RailSpot>();
        _railItems = new Dictionary<RailObject, RailItem>();
        _switchedOff = new Dictionary<FrameworkElement, (bool, object)>();
        _reviewHidden = new List<(UIElement, Visibility)>();
        // The search bar's scope, terms and problem controls are made in code, not in XAML. Being
        // readonly, they can only be assigned in a constructor. The problem text starts collapsed.
        _barScope = new ComboBox { MinWidth = 140 };
        _barTerms = new ComboBox { IsEditable = true, MinWidth = 240 };
        _barProblem = new TextBlock { Foreground = Brushes.Firebrick, Visibility = Visibility.Collapsed };
        _producedVolumes = new Dictionary<string, ProducedVolume>();
        _producedReading = new HashSet<string>();
        _quick = new Dictionary<string, FilterNode>();
        _quickText = new Dictionary<string, string>();
        _checked = new HashSet<long>();
        // The quick-filter timer fires every 400 ms once started, and its tick handler is hooked
        // right away.
        _quickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _quickTimer.Tick += OnQuickTimerTick;
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        // The side panels' width until the person drags it (ResetLayout's width too).
        _panelWidth = 270d;

        InitializeComponent();

        // StartScreen and BackstageStart get the same handlers, so every start action behaves
        // alike from either screen.
        foreach (var start in new[] { StartScreen, BackstageStart })
        {
            start.SampleRequested += OnCreateSample;
            start.EmptyRequested += OnCreateEmpty;
            start.OpenRequested += OnOpenRecent;
            start.CloseProjectRequested += OnCloseProject;
            start.ExitRequested += OnExit;
            start.LicenseRequested += OnShowLicense;
            start.ImportRequested += OnImport;
            start.VolumeRequested += OnChooseVolume;
            start.TextFolderRequested += OnCreateTextProject;
            start.ChatRequested += OnCreateChatProject;
            start.TranscriptionRequested += OnCreateSpeechLanguageProject;
            start.TranslationRequested += OnCreateSpeechLocaleProject;
            // The backstage is closed first, so the new or restored workspace is not left hidden
            // behind it.
            start.NewWorkspaceRequested += (_, fromTemplate) => { Backstage.IsOpen = false; NewWorkspace(fromTemplate); };
            start.RestoreWorkspaceRequested += (_, _) => { Backstage.IsOpen = false; RestoreWorkspace(); };
        }
        HelpPage.EventLogRequested += OnShowEventLog;
        Viewer.CloseRequested += OnViewerClosed;
        Viewer.DocumentStepRequested += OnViewerStep;
        Viewer.TurnRequested += OnViewerTurn;
        Viewer.ExhibitStampRequested += OnStampExhibit;
        Viewer.ExhibitSettingsRequested += OnExhibitStamps;
        Viewer.ExhibitRemoveRequested += OnRemoveExhibit;
        RecordPanel.CloseRequested += OnRecordClosed;
        RecordPanel.ValueChanged += OnRowChanged;
        FieldsPanel.CloseRequested += OnFieldsPanelClosed;
        FieldsPanel.VisibilityChanged += OnLayoutChanged;
        FieldsPanel.FieldsChanged += OnFieldsChanged;
        FamilyPanel.CloseRequested += OnFamilyPanelClosed;
        FamilyPanel.MemberChosen += OnOpenRow;
        FamilyPanel.CheckRequested += OnRowsChecked;
        Backstage.IsOpenChanged += OnBackstageOpenChanged;
        // ContentRendered has two handlers, and a multicast event calls them in the order added,
        // so OnFirstRendered always runs before OnStarted.
        Loaded += OnTitleLoaded;
        ContentRendered += OnFirstRendered;
        ContentRendered += OnStarted;
        // Problems logged while another window had the focus open the event log once this one is back.
        Activated += OnOpenLog;
        PreviewKeyDown += OnKeyDown;
        HookHome();
        TrackPlacement();
        // The review tab and the search bar join the ribbon that InitializeComponent built; files can be
        // dropped on the window; a list page's count shows in the status bar.
        SetUpReview();
        SetUpFileDrop();
        // ListPage.CountChanged is a static event that keeps a reference to this window while
        // subscribed, so the Closed handler below removes it.
        Pages.ListPage.CountChanged += ShowListCount;
        Closed += (_, _) => Pages.ListPage.CountChanged -= ShowListCount;
        // Leaving asks about an unsaved project first, and lets go of the workspace (its lock) on the way out.
        Closing += (_, e) => e.Cancel = !ConfirmStartNew();
        Closed += (_, _) => CloseProject(quitting: false);
        ShowHomeScreen();
    }

    /// <summary>
    /// Freezes the object and hands back the same instance, so it can be used inline in an
    /// initializer. A frozen Freezable is read-only, can be shared across threads, and throws if it
    /// is later changed or animated.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Returns the shortcut text for a dock action. "Find and replace" is fixed to Ctrl+H; any
    /// other action found in DockKeys gets Ctrl+Shift plus the Key's name, e.g. Key.E gives
    /// "Ctrl+Shift+E". An unknown action returns "", and DockTip then shows no keycaps.
    /// </summary>
    private static string KeysFor(string action)
    {
        if (action == "Find and replace") return "Ctrl+H";
        return DockKeys.TryGetValue(action, out Key key) ? "Ctrl+Shift+" + key : "";
    }

    /// <summary>
    /// Expects TotalText to sit directly in a StackPanel, and returns without building anything
    /// otherwise. It should run once: a second call would insert another launcher and hook
    /// DockPreviewKeyDown twice.
    /// </summary>
    private void BuildActionDock()
    {
        if (TotalText.Parent is not StackPanel strip) return;
        _launcher = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The click lambda reads _launcherActions only when clicked, after the assignment has
        // finished, so the panel opens anchored to this button.
        _launcherActions = LauncherChip("Mass actions",
            "Edit fields, export, image, OCR, stamp, print, find and replace and more, on the checked documents or all shown.",
            () => OpenActionPanel(_launcherActions));
        AutomationProperties.SetName(_launcherActions, "Mass actions");
        _launcher.Children.Add(_launcherActions);
        // Inserting at TotalText's index plus one places the launcher immediately to the right of
        // the count, whatever else the strip holds.
        strip.Children.Insert(strip.Children.IndexOf(TotalText) + 1, _launcher);
        PreviewKeyDown += DockPreviewKeyDown;
    }

    /// <summary>
    /// The launcher shows only while _rows is loaded. Before BuildActionDock has built it, this
    /// call does nothing.
    /// </summary>
    private void UpdateActionDock()
    {
        if (_launcher != null)
            _launcher.Visibility = _rows != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Stores the chosen scope and marks it picked, then calls RibbonActionsHub.Changed so
    /// listeners can refresh.
    /// </summary>
    private void PickScope(int index)
    {
        _massScopePicked = true;
        _massScope = index;
        RibbonActionsHub.Changed();
    }

    /// <summary>
    /// Builds a bordered chip with a label and a small icon glyph in the brand colour, wrapped in a
    /// plain button. The tooltip always shows the shortcut for "More", whatever the label.
    /// </summary>
    private static Button LauncherChip(string label, string tip, Action run)
    {
        Brush brand = Ui.Brush("Brand");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12d,
            Foreground = brand,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "\uE70E",
            FontFamily = Ui.Res<FontFamily>("IconFont"),
            FontSize = 8d,
            Foreground = brand,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(7d, 1d, 0d, 0d)
        });
        // Each chip needs its own new, unfrozen brush because its colour is animated on hover. A
        // shared or frozen brush such as Brushes.White would throw when animated.
        var back = new SolidColorBrush(Colors.White);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4d),
            Padding = new Thickness(10d, 0d, 10d, 0d),
            Height = 22d,
            Child = content,
            Background = back,
            BorderThickness = new Thickness(1d),
            BorderBrush = Ui.Brush("Line")
        };
        Button button = Ui.Plain(chip, run, null);
        button.ToolTip = DockTip(label, tip, KeysFor("More"));
        button.Margin = new Thickness(10d, 0d, 0d, 0d);
        // Hovering fades the background to this light tint over 120 ms, and leaving fades back to
        // white over 160 ms. Each new animation starts from the current colour, so quick
        // in-and-out moves do not jump.
        Color hot = Color.FromRgb(226, 239, 239);
        button.MouseEnter += (_, _) => back.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(hot, TimeSpan.FromMilliseconds(120)));
        button.MouseLeave += (_, _) => back.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Colors.White, TimeSpan.FromMilliseconds(160)));
        return button;
    }

    /// <summary>
    /// Draws one key label. On a dark background it uses translucent white (alpha 48 of 255 for the
    /// fill, 51 for the border); otherwise it uses a pale cream fill with a DockAmber border. The
    /// thicker bottom border gives the key some depth.
    /// </summary>
    private static Border Keycap(string text, bool onDark)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(4d),
            Padding = new Thickness(5d, 0d, 5d, 1d),
            MinWidth = 18d,
            Background = onDark
                ? new SolidColorBrush(Color.FromArgb(48, 255, 255, 255))
                : new SolidColorBrush(Color.FromRgb(255, 251, 238)),
            BorderBrush = new SolidColorBrush(onDark ? Color.FromArgb(51, 255, 255, 255) : DockAmber),
            BorderThickness = new Thickness(1d, 1d, 1d, 2d),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = onDark ? Brushes.White : Ui.Brush("AmberText"),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Builds a tooltip with a bold title, wrapped muted text below, and the shortcut as keycaps on
    /// the right of the title line, capped at 300 wide.
    /// </summary>
    private static FrameworkElement DockTip(string title, string text, string keys)
    {
        var tip = new StackPanel { MaxWidth = 300d };
        var head = new DockPanel();
        if (keys.Length > 0)
        {
            var caps = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(14d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Splitting on '+' turns "Ctrl+Shift+E" into three keycaps. A "+" separator goes in
            // only when a cap is already present, so none leads the row.
            foreach (string part in keys.Split('+'))
            {
                if (caps.Children.Count > 0)
                    caps.Children.Add(new TextBlock
                    {
                        Text = "+",
                        Margin = new Thickness(3d, 0d, 3d, 0d),
                        Foreground = Ui.Muted,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                caps.Children.Add(Keycap(part, false));
            }
            // The caps are docked right and added before the title. As the DockPanel's last child,
            // the title fills whatever width is left.
            DockPanel.SetDock(caps, Dock.Right);
            head.Children.Add(caps);
        }
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("TextStrong"),
            VerticalAlignment = VerticalAlignment.Center
        });
        tip.Children.Add(head);
        tip.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Muted,
            Margin = new Thickness(0d, 4d, 0d, 0d)
        });
        return tip;
    }

    /// <summary>
    /// True only when a project and its rows are loaded, the documents tab is active (or no tab
    /// is), and the backstage is closed.
    /// </summary>
    private bool DocumentsInFront =>
        _project != null && _rows != null
        && (ActiveTab == null || ActiveTab == DocumentsTab)
        && !Backstage.IsOpen;
}
