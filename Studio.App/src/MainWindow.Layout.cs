/*
 * Builds the main window's whole visual tree in code: InitializeComponent runs four builders that
 * create each control, store it in the internal fields below and wire its events, then layers the
 * workbench under the start view, home host and two collapsed overlays inside a DockPanel framed
 * by the ribbon, top bar and status bar. Small static helpers make buttons and toggles, gather
 * items into ribbon groups and tabs, and place elements in stacks, docks or grid cells. Each
 * helper returns its element, so the tree reads as nested calls. Every field starts as null!, so
 * any read before InitializeComponent has run finds null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Fluent;
using Studio.Core;
using Studio.Formats;
using Studio.Imaging;
using Studio.Relativity;
using Studio.Scripting;
using WpfControls = System.Windows.Controls;

namespace Studio.App;

/// <summary>
///     The Valvarex shell. A Fluent ribbon over a workbench: browser panel, side
///     docks, viewer and the document grid hosted in a document area.
/// </summary>
public partial class MainWindow : RibbonWindow
{
    /// <summary>
    /// Outer DockPanel that becomes the window's Content; the fields after it, through ColumnTools,
    /// are set by BuildRibbon.
    /// </summary>
    internal WpfControls.DockPanel ProjectShell = null!;
    internal Ribbon Ribbon = null!;
    internal Backstage Backstage = null!;
    internal BackstageTabControl BackstageTabs = null!;
    internal StartView BackstageStart = null!;
    internal BackstageTabItem InfoTab = null!;
    internal InfoPage InfoPage = null!;
    internal BackstageTabItem UpdatesTab = null!;
    internal BackstageTabItem LicenseTab = null!;
    internal BackstageTabItem OptionsTab = null!;
    internal BackstageTabItem HelpTab = null!;
    internal HelpPage HelpPage = null!;
    internal BackstageTabItem AboutTab = null!;
    internal RibbonGroupBox HomeWorkspaceGroup = null!;
    internal Fluent.Button LoadFileButton = null!;
    internal Fluent.Button HomeProcessButton = null!;
    internal Fluent.ToggleButton FilterRowToggle = null!;
    internal RibbonGroupBox HomeEditGroup = null!;
    internal Fluent.Button UndoButton = null!;
    internal ScreenTip UndoTip = null!;
    internal RibbonGroupBox HomePanelsGroup = null!;
    internal Fluent.ToggleButton BrowserToggle = null!;
    internal Fluent.ToggleButton FieldsToggle = null!;
    internal Fluent.ToggleButton FamilyToggle = null!;
    internal Fluent.ToggleButton ViewerToggle = null!;
    internal Fluent.ToggleButton RecordToggle = null!;
    internal RibbonGroupBox HomeLayoutGroup = null!;
    internal Fluent.ToggleButton HomeViewerToggle = null!;
    internal Fluent.ToggleButton FloatViewerToggle = null!;
    internal RibbonTabItem ImagesTab = null!;
    internal RibbonTabItem ProduceTab = null!;
    internal RibbonTabItem ProcessTab = null!;
    internal RibbonTabItem ToolsTab = null!;
    internal DropDownButton FavoritesButton = null!;
    internal RibbonTabItem ColumnTab = null!;
    internal RibbonGroupBox ColumnGroup = null!;
    internal RibbonContextualTabGroup ColumnTools = null!;

    /// <summary>
    /// Status bar controls, all set by BuildStatusBar; JobsList sits inside JobsStrip.
    /// </summary>
    internal WpfControls.Border StatusBarHost = null!;
    internal WpfControls.StackPanel DocNavStrip = null!;
    internal WpfControls.TextBlock PositionText = null!;
    internal WpfControls.TextBlock TotalText = null!;
    internal WpfControls.TextBlock ListCountText = null!;
    internal WpfControls.Button UpdateBadge = null!;
    internal WpfControls.TextBlock UpdateBadgeText = null!;
    internal WpfControls.TextBlock FooterText = null!;
    internal WpfControls.StackPanel JobsStrip = null!;
    internal WpfControls.StackPanel JobsList = null!;
    internal WpfControls.Border CheckedPill = null!;
    internal WpfControls.TextBlock CheckedGlyph = null!;
    internal WpfControls.TextBlock CheckedText = null!;
    internal WpfControls.TextBlock StatusText = null!;

    /// <summary>
    /// Top bar controls set by BuildTopBar; GoToPopup's child is GoToList.
    /// </summary>
    internal WpfControls.Border TopBar = null!;
    internal WpfControls.TextBox GoToBox = null!;
    internal WpfControls.TextBlock GoToHint = null!;
    internal WpfControls.Primitives.Popup GoToPopup = null!;
    internal WpfControls.ListBox GoToList = null!;
    internal WpfControls.TextBlock DocCountText = null!;
    internal WpfControls.TextBlock PageCountText = null!;
    internal WpfControls.TextBlock FieldCountText = null!;
    internal WpfControls.TextBlock ProjectNameText = null!;
    internal WpfControls.Border UnsavedBadge = null!;
    internal WpfControls.TextBlock ProjectPathText = null!;

    /// <summary>
    /// Workbench and documents-area controls, set by BuildWorkbench and BuildDocumentsArea.
    /// </summary>
    internal WpfControls.Grid Workbench = null!;
    /// <summary>
    /// Columns 0, 1, 3 and 4 of Workbench; the centre column at index 2, which holds DocTabs, has
    /// no field.
    /// </summary>
    internal WpfControls.ColumnDefinition ExplorerColumn = null!;
    internal WpfControls.ColumnDefinition ExplorerSplitColumn = null!;
    internal WpfControls.ColumnDefinition PropertiesSplitColumn = null!;
    internal WpfControls.ColumnDefinition PropertiesColumn = null!;
    internal WpfControls.Border ExplorerPane = null!;
    internal WpfControls.StackPanel ExplorerSwitch = null!;
    internal WpfControls.TreeView ExplorerTree = null!;
    internal WpfControls.TabControl DocTabs = null!;
    internal WpfControls.TabItem DocumentsTab = null!;
    internal WpfControls.DockPanel DocumentsArea = null!;
    internal WpfControls.Grid DocumentsBody = null!;
    internal WpfControls.DockPanel ListHost = null!;
    internal WpfControls.Border FilterStrip = null!;
    internal WpfControls.TextBlock HoldNote = null!;
    internal WpfControls.CheckBox HoldRowsCheck = null!;
    internal WpfControls.CheckBox FilterOnCheck = null!;
    internal WpfControls.TextBlock FilterCountText = null!;
    internal WpfControls.TextBlock FilterDescText = null!;
    internal WpfControls.Border BrowserPanel = null!;
    internal WpfControls.StackPanel BrowserTabs = null!;
    internal WpfControls.ComboBox BrowserMode = null!;
    internal WpfControls.Border ConditionsPanel = null!;
    internal WpfControls.TreeView BrowserTree = null!;
    /// <summary>
    /// Columns 0, 1, 3 and 4 of DocumentsBody; as in Workbench, the unnamed column 2 holds the grid
    /// area.
    /// </summary>
    internal WpfControls.ColumnDefinition PanelColumn = null!;
    internal WpfControls.ColumnDefinition PanelSplitterColumn = null!;
    internal WpfControls.ColumnDefinition SplitterColumn = null!;
    internal WpfControls.ColumnDefinition ViewerColumn = null!;
    internal WpfControls.Grid SidePanels = null!;
    /// <summary>
    /// Rows 0 to 4 of SidePanels in order: fields panel, splitter, family panel, splitter, record
    /// panel.
    /// </summary>
    internal WpfControls.RowDefinition FieldsRow = null!;
    internal WpfControls.RowDefinition SideSplitterRow = null!;
    internal WpfControls.RowDefinition FamilyRow = null!;
    internal WpfControls.RowDefinition RecordSplitterRow = null!;
    internal WpfControls.RowDefinition RecordRow = null!;
    internal FieldsPanel FieldsPanel = null!;
    internal WpfControls.GridSplitter SideSplitter = null!;
    internal FamilyPanel FamilyPanel = null!;
    internal WpfControls.GridSplitter RecordSplitter = null!;
    internal RecordPanel RecordPanel = null!;
    internal WpfControls.Border ViewerHost = null!;
    internal ViewerPanel Viewer = null!;
    internal WpfControls.Border GridBar = null!;
    internal WpfControls.Button BrowsePaneButton = null!;
    internal WpfControls.Border BrowsePaneMark = null!;
    internal WpfControls.TextBox FindBox = null!;
    internal WpfControls.TextBlock FindHint = null!;
    internal WpfControls.Button FindClear = null!;
    internal WpfControls.Primitives.ToggleButton GridViewerToggle = null!;
    internal WpfControls.Border GroupBand = null!;
    internal WpfControls.Button GroupShowAllLink = null!;
    internal WpfControls.Button GroupSortLink = null!;
    internal WpfControls.TextBlock GroupTitle = null!;
    internal WpfControls.TextBlock GroupCountText = null!;
    internal WpfControls.TreeView GroupTree = null!;
    internal WpfControls.DataGrid DocGrid = null!;
    internal WpfControls.Border BusyOverlay = null!;
    internal WpfControls.TextBlock BusyText = null!;
    internal WpfControls.Border PropertiesPane = null!;
    internal WpfControls.ContentControl PropertiesHost = null!;

    /// <summary>
    /// Layers placed over the workbench by InitializeComponent; AllPagesOverlay and DropHint start
    /// collapsed.
    /// </summary>
    internal StartView StartScreen = null!;
    internal WpfControls.Border HomeHost = null!;
    internal WpfControls.Border AllPagesOverlay = null!;
    internal WpfControls.Grid AllPagesColumns = null!;
    internal WpfControls.Border DropHint = null!;
    internal WpfControls.TextBlock DropHintIcon = null!;
    internal WpfControls.TextBlock DropHintTitle = null!;
    internal WpfControls.TextBlock DropHintText = null!;

    /// <summary>
    /// The four builders must run first, because the composition after them uses Workbench, Ribbon,
    /// StatusBarHost and TopBar, which stay null until then. Layered draws later children on top,
    /// so the start view covers the workbench as built, and the overlays sit above both once shown.
    /// In the outer DockPanel the ribbon docks to the top before the top bar, so the top bar sits
    /// under the ribbon. The surface is added last and has no dock, so it fills the rest because
    /// LastChildFill defaults to true.
    /// </summary>
    private void InitializeComponent()
    {
        BuildRibbon();
        BuildStatusBar();
        BuildTopBar();
        BuildWorkbench();

        StartScreen = new StartView();
        HomeHost = new WpfControls.Border();
        AllPagesColumns = new WpfControls.Grid();
        AllPagesOverlay = new WpfControls.Border
        {
            Child = TopDown(LinkButton(AllPagesClose_Click), AllPagesColumns),
            Visibility = Visibility.Collapsed
        };
        DropHintIcon = new WpfControls.TextBlock();
        DropHintTitle = new WpfControls.TextBlock();
        DropHintText = new WpfControls.TextBlock();
        DropHint = new WpfControls.Border
        {
            Child = TopDown(DropHintIcon, DropHintTitle, DropHintText),
            Visibility = Visibility.Collapsed
        };

        var surface = Layered(Workbench, StartScreen, HomeHost, AllPagesOverlay, DropHint);

        ProjectShell = new WpfControls.DockPanel();
        ProjectShell.Children.Add(Docked(Ribbon, WpfControls.Dock.Top));
        ProjectShell.Children.Add(Docked(StatusBarHost, WpfControls.Dock.Bottom));
        ProjectShell.Children.Add(Docked(TopBar, WpfControls.Dock.Top));
        ProjectShell.Children.Add(surface);
        Content = ProjectShell;
    }

    private void BuildRibbon()
    {
        // The Loaded and IsMinimizedChanged handlers are attached before the ribbon is placed in
        // the window, so its first Loaded event reaches Ribbon_Loaded.
        Ribbon = new Ribbon();
        Ribbon.Loaded += Ribbon_Loaded;
        Ribbon.IsMinimizedChanged += Ribbon_IsMinimizedChanged;

        // BackstageStart is a separate StartView instance from the StartScreen built in
        // InitializeComponent, so the start page exists twice in the tree.
        BackstageStart = new StartView();
        InfoPage = new InfoPage();
        HelpPage = new HelpPage();
        InfoTab = new BackstageTabItem { Header = "Info", Content = InfoPage };
        UpdatesTab = new BackstageTabItem { Header = "Updates", Content = new UpdatesPage() };
        LicenseTab = new BackstageTabItem { Header = "License", Content = new LicensePage() };
        OptionsTab = new BackstageTabItem { Header = "Options", Content = new OptionsPage() };
        HelpTab = new BackstageTabItem { Header = "Help", Content = HelpPage };
        AboutTab = new BackstageTabItem { Header = "About", Content = new AboutPage() };
        // Items appear in the order added; the Start item has no field, so code can reach it only
        // through BackstageTabs.Items.
        BackstageTabs = new BackstageTabControl();
        BackstageTabs.Items.Add(new BackstageTabItem { Header = "Start", Content = BackstageStart });
        BackstageTabs.Items.Add(InfoTab);
        BackstageTabs.Items.Add(UpdatesTab);
        BackstageTabs.Items.Add(LicenseTab);
        BackstageTabs.Items.Add(OptionsTab);
        BackstageTabs.Items.Add(HelpTab);
        BackstageTabs.Items.Add(AboutTab);
        // The backstage is attached as the ribbon's Menu, so its tabs open from the ribbon rather
        // than sitting in the window's layout.
        Backstage = new Backstage { Content = BackstageTabs };
        Ribbon.Menu = Backstage;

        // Each RibbonButton call builds a new button, so these quick-access targets are separate
        // from the Open and Save buttons in the Workspace group and share only their handlers.
        Ribbon.QuickAccessItems.Add(new QuickAccessMenuItem { Target = RibbonButton(Open_Click) });
        Ribbon.QuickAccessItems.Add(new QuickAccessMenuItem { Target = RibbonButton(Save_Click) });

        // These three are built before the group so they can be kept in fields; the other
        // Workspace buttons are created inline and are reachable only through the group's Items.
        LoadFileButton = RibbonButton(LoadFile_Click);
        HomeProcessButton = RibbonButton(Process_Click);
        FilterRowToggle = CheckToggle(FilterRow_Click);
        HomeWorkspaceGroup = Group(
            RibbonButton(Open_Click),
            RibbonButton(Save_Click),
            RibbonButton(SaveAs_Click),
            RibbonButton(CloseProject_Click),
            RibbonButton(BackUpWorkspace_Click),
            RibbonButton(CheckStoredFiles_Click),
            RibbonButton(MoveWorkspace_Click),
            LoadFileButton,
            RibbonButton(Volume_Click),
            RibbonButton(ImportFolder_Click),
            HomeProcessButton,
            RibbonButton(Search_Click),
            RibbonButton(Filter_Click),
            RibbonButton(Pivot_Click),
            FilterRowToggle,
            RibbonButton(ShowSelected_Click),
            RibbonButton(ClearFilter_Click));

        // Keeping the ScreenTip in UndoTip gives code a direct handle on the undo button's
        // tooltip.
        UndoTip = new ScreenTip();
        UndoButton = RibbonButton(Undo_Click);
        UndoButton.ToolTip = UndoTip;
        HomeEditGroup = Group(UndoButton, RibbonButton(ChangeHistory_Click));

        // CheckToggle routes Checked and Unchecked to one handler, so each of these handlers must
        // read IsChecked to tell which way the toggle moved. It also runs when code sets
        // IsChecked, since WPF raises those events on any change.
        BrowserToggle = CheckToggle(BrowserToggle_Click);
        FieldsToggle = CheckToggle(FieldsPanel_Click);
        FamilyToggle = CheckToggle(FamilyPanel_Click);
        ViewerToggle = CheckToggle(Viewer_Click);
        RecordToggle = CheckToggle(RecordPanel_Click);
        HomePanelsGroup = Group(BrowserToggle, FieldsToggle, FamilyToggle, ViewerToggle, RecordToggle);

        HomeViewerToggle = CheckToggle(HomeViewer_Click);
        // Unlike the other toggles in this group, FloatViewerToggle is wired to Click, so
        // FloatViewer_Click runs on a user click but not when IsChecked is set in code.
        FloatViewerToggle = new Fluent.ToggleButton();
        FloatViewerToggle.Click += FloatViewer_Click;
        Face(FloatViewerToggle, FloatViewer_Click);
        HomeLayoutGroup = Group(
            HomeViewerToggle,
            RibbonButton(LoadOrder_Click),
            FloatViewerToggle,
            RibbonButton(ResetLayout_Click));

        // homeTab stays a local; once added it is reachable only through Ribbon.Tabs.
        var homeTab = Tab(HomeWorkspaceGroup, HomeEditGroup, HomePanelsGroup, HomeLayoutGroup);

        // Images, Produce and Tools each hold one group built inline; those groups' headers are
        // set further down, after all tabs exist.
        ImagesTab = Tab(Group(
            RibbonButton(ConvertImages_Click),
            RibbonButton(Placeholders_Click),
            RibbonButton(SheetDesigner_Click),
            RibbonButton(Redact_Click),
            RibbonButton(FindRedact_Click),
            RibbonButton(BurnRedactions_Click),
            RibbonButton(PiiScan_Click),
            RibbonButton(FindInSheets_Click),
            RibbonButton(SheetRedactions_Click),
            RibbonButton(ExhibitStamps_Click),
            RibbonButton(TrimImages_Click),
            RibbonButton(RotateImages_Click),
            RibbonButton(AddMargins_Click),
            RibbonButton(CleanUpImages_Click)));

        ProduceTab = Tab(Group(
            RibbonButton(Package_Click),
            RibbonButton(RunQc_Click),
            RibbonButton(VolumeCheck_Click),
            RibbonButton(BatesGaps_Click),
            RibbonButton(CheckFiles_Click)));

        // ProcessTab is created with no groups; only its header is set in this method.
        ProcessTab = new RibbonTabItem();

        // No items are added here; Favorites_DropDownOpened runs each time the drop-down opens.
        FavoritesButton = new DropDownButton();
        FavoritesButton.DropDownOpened += Favorites_DropDownOpened;
        ToolsTab = Tab(Group(
            RibbonButton(FamiliesFromField_Click),
            RibbonButton(NumberDocuments_Click),
            RibbonButton(RenumberPages_Click),
            RibbonButton(FilePaths_Click),
            RibbonButton(LoadToRelativity_Click),
            RibbonButton(GetFromRelativity_Click),
            RibbonButton(SendCodingBack_Click),
            RibbonButton(ProductionCheck_Click),
            RibbonButton(RelativityConnections_Click),
            RibbonButton(BringInChat_Click),
            RibbonButton(ExportChat_Click),
            RibbonButton(ScriptLibrary_Click),
            RibbonButton(ScriptPacks_Click),
            RibbonButton(ScriptEditor_Click),
            FavoritesButton,
            RibbonButton(PagesView_Click),
            RibbonButton(EventLog_Click)));

        // Pivot_Click also backs a button in the Workspace group, so the two buttons run the same
        // handler.
        ColumnGroup = Group(
            RibbonButton(ColumnSortUp_Click),
            RibbonButton(ColumnSortDown_Click),
            RibbonButton(ColumnHide_Click),
            RibbonButton(ColorRules_Click),
            RibbonButton(Tally_Click),
            RibbonButton(Pivot_Click),
            RibbonButton(BatchUpdate_Click),
            RibbonButton(ConvertDates_Click));
        // Putting ColumnTab in a contextual group registered with the ribbon makes it a Fluent
        // contextual tab, which the ribbon shows only while ColumnTools is visible.
        ColumnTab = Tab(ColumnGroup);
        ColumnTools = new RibbonContextualTabGroup();
        ColumnTab.Group = ColumnTools;
        Ribbon.ContextualGroups.Add(ColumnTools);

        // The tabs' and groups' names.
        (homeTab.Header, ImagesTab.Header, ProduceTab.Header, ProcessTab.Header, ToolsTab.Header, ColumnTab.Header)
            = ("Home", "Images", "Produce", Proc, "Tools", "Column");
        (HomeWorkspaceGroup.Header, HomeEditGroup.Header, HomePanelsGroup.Header, HomeLayoutGroup.Header, ColumnGroup.Header)
            = ("Workspace", "Edit", "Panels", "Layout", "Column");
        // The guard skips a tab with no groups or whose first group is not a RibbonGroupBox. As
        // built, each of these three tabs has exactly one group, so all three get a header.
        foreach (var (tab, name) in new[] { (ImagesTab, "Images"), (ProduceTab, "Check and deliver"), (ToolsTab, "Tools") })
            if (tab.Groups.Count > 0 && tab.Groups[0] is RibbonGroupBox first) first.Header = name;
        ColumnTools.Header = "Column tools";
        FavoritesButton.Header = "Favourites";
        FavoritesButton.ToolTip = "Your starred scripts.";

        // Tabs show in the order added, so the contextual Column tab comes last.
        Ribbon.Tabs.Add(homeTab);
        Ribbon.Tabs.Add(ImagesTab);
        Ribbon.Tabs.Add(ProduceTab);
        Ribbon.Tabs.Add(ProcessTab);
        Ribbon.Tabs.Add(ToolsTab);
        Ribbon.Tabs.Add(ColumnTab);
    }

    private void BuildStatusBar()
    {
        PositionText = new WpfControls.TextBlock();
        TotalText = new WpfControls.TextBlock();
        // Navigation links sit on either side of PositionText, and TotalText follows them, all in
        // one horizontal row.
        DocNavStrip = SideBySide(
            LinkButton(First_Click),
            LinkButton(Previous_Click),
            PositionText,
            LinkButton(Next_Click),
            LinkButton(Last_Click),
            TotalText);

        ListCountText = new WpfControls.TextBlock();
        UpdateBadgeText = new WpfControls.TextBlock();
        // Content is set after LinkButton returns, so UpdateBadgeText replaces any content the
        // badge got when it was built.
        UpdateBadge = LinkButton(UpdateBadge_Click);
        UpdateBadge.Content = UpdateBadgeText;
        FooterText = new WpfControls.TextBlock();

        // JobsList starts as an empty horizontal panel nested in JobsStrip; this method adds no
        // entries.
        JobsList = SideBySide();
        JobsStrip = SideBySide(JobsList);

        CheckedGlyph = new WpfControls.TextBlock();
        CheckedText = new WpfControls.TextBlock();
        CheckedPill = new WpfControls.Border { Child = SideBySide(CheckedGlyph, CheckedText) };
        StatusText = new WpfControls.TextBlock();

        // The status bar is one horizontal row in the order given; it takes no more width than its
        // children need.
        StatusBarHost = new WpfControls.Border
        {
            Child = SideBySide(DocNavStrip, ListCountText, UpdateBadge, FooterText, JobsStrip, CheckedPill, StatusText)
        };
    }

    private void BuildTopBar()
    {
        GoToBox = new WpfControls.TextBox();
        GoToHint = new WpfControls.TextBlock();
        GoToList = new WpfControls.ListBox();
        // A Popup shows its child in a separate window, so GoToPopup takes no room in the top bar
        // row even though it sits among its children.
        GoToPopup = new WpfControls.Primitives.Popup { Child = GoToList };
        DocCountText = new WpfControls.TextBlock();
        PageCountText = new WpfControls.TextBlock();
        FieldCountText = new WpfControls.TextBlock();
        ProjectNameText = new WpfControls.TextBlock();
        UnsavedBadge = new WpfControls.Border();
        ProjectPathText = new WpfControls.TextBlock();

        // Layered puts GoToHint in the same cell as GoToBox, so the hint text draws over the box.
        TopBar = new WpfControls.Border
        {
            Child = SideBySide(
                Layered(GoToBox, GoToHint),
                GoToPopup,
                LinkButton(UserMenu_Click),
                DocCountText,
                PageCountText,
                FieldCountText,
                ProjectNameText,
                UnsavedBadge,
                ProjectPathText)
        };
    }

    private void BuildWorkbench()
    {
        // Nothing here sets widths, so all five columns start at the default 1* and share the
        // width equally; columns 1 and 3 get no child in this method.
        ExplorerColumn = new WpfControls.ColumnDefinition();
        ExplorerSplitColumn = new WpfControls.ColumnDefinition();
        PropertiesSplitColumn = new WpfControls.ColumnDefinition();
        PropertiesColumn = new WpfControls.ColumnDefinition();
        Workbench = new WpfControls.Grid();
        Workbench.ColumnDefinitions.Add(ExplorerColumn);
        Workbench.ColumnDefinitions.Add(ExplorerSplitColumn);
        Workbench.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        Workbench.ColumnDefinitions.Add(PropertiesSplitColumn);
        Workbench.ColumnDefinitions.Add(PropertiesColumn);

        ExplorerSwitch = SideBySide();
        ExplorerTree = new WpfControls.TreeView();
        ExplorerPane = new WpfControls.Border
        {
            Child = TopDown(LinkButton(ExplorerClose_Click), ExplorerSwitch, ExplorerTree)
        };

        // BuildDocumentsArea must run before the next line, since DocumentsArea is null until it
        // does.
        BuildDocumentsArea();
        DocumentsTab = new WpfControls.TabItem { Content = DocumentsArea };
        DocTabs = new WpfControls.TabControl();
        DocTabs.Items.Add(DocumentsTab);

        PropertiesHost = new WpfControls.ContentControl();
        PropertiesPane = new WpfControls.Border
        {
            Child = TopDown(LinkButton(PropertiesClose_Click), PropertiesHost)
        };

        // Indices 0, 2 and 4 follow the order columns were added: ExplorerColumn, the unnamed
        // centre column, then PropertiesColumn.
        Workbench.Children.Add(At(ExplorerPane, 0));
        Workbench.Children.Add(At(DocTabs, 2));
        Workbench.Children.Add(At(PropertiesPane, 4));
    }

    private void BuildDocumentsArea()
    {
        // The strip's checkboxes are wired to Click, which fires on a user click but not when
        // IsChecked is set in code.
        HoldNote = new WpfControls.TextBlock();
        HoldRowsCheck = new WpfControls.CheckBox();
        HoldRowsCheck.Click += HoldRows_Click;
        FilterOnCheck = new WpfControls.CheckBox();
        FilterOnCheck.Click += FilterOn_Click;
        FilterCountText = new WpfControls.TextBlock();
        FilterDescText = new WpfControls.TextBlock();
        FilterStrip = new WpfControls.Border
        {
            Child = SideBySide(
                HoldNote,
                HoldRowsCheck,
                FilterOnCheck,
                LinkButton(RecentFilters_Click),
                LinkButton(Filter_Click),
                LinkButton(CheckShown_Click),
                LinkButton(ClearFilter_Click),
                FilterCountText,
                FilterDescText)
        };

        // The browser panel stacks its link, tab strip, mode box and conditions panel from the
        // top; BrowserTree comes last and fills the rest through TopDown.
        BrowserTabs = SideBySide();
        BrowserMode = new WpfControls.ComboBox();
        BrowserMode.SelectionChanged += BrowserMode_Changed;
        ConditionsPanel = new WpfControls.Border();
        BrowserTree = new WpfControls.TreeView();
        BrowserTree.SelectedItemChanged += BrowserTree_SelectedItemChanged;
        BrowserPanel = new WpfControls.Border
        {
            Child = TopDown(LinkButton(BrowserAll_Click), BrowserTabs, BrowserMode, ConditionsPanel, BrowserTree)
        };

        PanelColumn = new WpfControls.ColumnDefinition();
        PanelSplitterColumn = new WpfControls.ColumnDefinition();
        SplitterColumn = new WpfControls.ColumnDefinition();
        ViewerColumn = new WpfControls.ColumnDefinition();
        // The chained assignment stores the grid in DocumentsBody and keeps the short local name
        // panes for the rest of the method.
        var panes = DocumentsBody = new WpfControls.Grid();
        panes.ColumnDefinitions.Add(PanelColumn);
        panes.ColumnDefinitions.Add(PanelSplitterColumn);
        panes.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        panes.ColumnDefinitions.Add(SplitterColumn);
        panes.ColumnDefinitions.Add(ViewerColumn);

        // Rows are added as panel, splitter, panel, splitter, panel, and the InRow indices 0 to 4
        // follow that order. No heights are set here, so each row, splitters included, starts at
        // 1*.
        FieldsRow = new WpfControls.RowDefinition();
        SideSplitterRow = new WpfControls.RowDefinition();
        FamilyRow = new WpfControls.RowDefinition();
        RecordSplitterRow = new WpfControls.RowDefinition();
        RecordRow = new WpfControls.RowDefinition();
        FieldsPanel = new FieldsPanel();
        SideSplitter = new WpfControls.GridSplitter();
        FamilyPanel = new FamilyPanel();
        RecordSplitter = new WpfControls.GridSplitter();
        RecordPanel = new RecordPanel();
        SidePanels = new WpfControls.Grid();
        SidePanels.RowDefinitions.Add(FieldsRow);
        SidePanels.RowDefinitions.Add(SideSplitterRow);
        SidePanels.RowDefinitions.Add(FamilyRow);
        SidePanels.RowDefinitions.Add(RecordSplitterRow);
        SidePanels.RowDefinitions.Add(RecordRow);
        SidePanels.Children.Add(InRow(FieldsPanel, 0));
        SidePanels.Children.Add(InRow(SideSplitter, 1));
        SidePanels.Children.Add(InRow(FamilyPanel, 2));
        SidePanels.Children.Add(InRow(RecordSplitter, 3));
        SidePanels.Children.Add(InRow(RecordPanel, 4));

        // Viewer is wrapped in ViewerHost, and ViewerHost, not Viewer, is what goes into column 4
        // of the panes grid.
        Viewer = new ViewerPanel();
        ViewerHost = new WpfControls.Border { Child = Viewer };

        // The mark holds the pane's icon; SetExplorerPane fills it while the pane is open.
        BrowsePaneMark = new WpfControls.Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 2, 3, 2),
            Child = new WpfControls.TextBlock { Text = "\uE8A0", FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("IconFont"), FontSize = 14 },
        };
        // As with UpdateBadge, Content is set after LinkButton returns, so the bordered mark
        // replaces any content the button got when it was built.
        BrowsePaneButton = LinkButton(BrowsePane_Click);
        BrowsePaneButton.Content = BrowsePaneMark;
        // FindBox handles both KeyDown and TextChanged; FindHint is layered over it inside
        // GridBar.
        FindBox = new WpfControls.TextBox();
        FindBox.KeyDown += FindBox_KeyDown;
        FindBox.TextChanged += FindBox_TextChanged;
        FindHint = new WpfControls.TextBlock();
        FindClear = LinkButton(FindClear_Click);
        // GridViewerToggle is a plain WPF ToggleButton wired to Click, not a ribbon toggle made by
        // CheckToggle, so setting IsChecked in code does not run GridViewer_Click.
        GridViewerToggle = new WpfControls.Primitives.ToggleButton();
        GridViewerToggle.Click += GridViewer_Click;
        GridBar = new WpfControls.Border
        {
            Child = SideBySide(BrowsePaneButton, Layered(FindBox, FindHint), FindClear, GridViewerToggle)
        };

        GroupShowAllLink = LinkButton(GroupShowAll_Click);
        GroupSortLink = LinkButton(GroupSort_Click);
        GroupTitle = new WpfControls.TextBlock();
        GroupCountText = new WpfControls.TextBlock();
        GroupTree = new WpfControls.TreeView();
        // The row of links, title and count docks on top, and GroupTree, as the last child, fills
        // the band below it.
        GroupBand = new WpfControls.Border
        {
            Child = TopDown(
                SideBySide(GroupShowAllLink, GroupSortLink, LinkButton(StopGrouping_Click), GroupTitle, GroupCountText),
                GroupTree)
        };

        // Only handlers are attached here; this method sets no columns or items on DocGrid.
        DocGrid = new WpfControls.DataGrid();
        DocGrid.Sorting += DocGrid_Sorting;
        DocGrid.SelectionChanged += DocGrid_SelectionChanged;
        DocGrid.CurrentCellChanged += DocGrid_CurrentCellChanged;
        DocGrid.BeginningEdit += DocGrid_BeginningEdit;
        DocGrid.CellEditEnding += DocGrid_CellEditEnding;
        DocGrid.PreparingCellForEdit += DocGrid_PreparingCellForEdit;
        DocGrid.ContextMenuOpening += DocGrid_ContextMenuOpening;
        DocGrid.PreviewKeyDown += DocGrid_PreviewKeyDown;
        DocGrid.ColumnReordered += DocGrid_ColumnReordered;

        BusyText = new WpfControls.TextBlock();
        BusyOverlay = new WpfControls.Border { Child = BusyText, Visibility = Visibility.Collapsed };

        // GridBar and GroupBand dock at the top, and the grid shares one cell with BusyOverlay
        // below them, so a shown overlay covers DocGrid.
        var gridArea = ListHost = TopDown(GridBar, GroupBand, Layered(DocGrid, BusyOverlay));

        // Columns 0, 2 and 4 follow the order the panes columns were added; splitter columns 1 and
        // 3 stay empty here.
        panes.Children.Add(At(SidePanels, 0));
        panes.Children.Add(At(gridArea, 2));
        panes.Children.Add(At(ViewerHost, 4));

        // Docking order sets the shape: FilterStrip is added first and spans the full width,
        // BrowserPanel docks left beneath it, and panes, added last, fills the rest.
        DocumentsArea = new WpfControls.DockPanel();
        DocumentsArea.Children.Add(Docked(FilterStrip, WpfControls.Dock.Top));
        DocumentsArea.Children.Add(Docked(BrowserPanel, WpfControls.Dock.Left));
        DocumentsArea.Children.Add(panes);
    }

    /// <summary>
    /// Each call returns a new button, so one handler passed twice yields two independent buttons
    /// that both run it.
    /// </summary>
    private static Fluent.Button RibbonButton(RoutedEventHandler click)
    {
        var button = new Fluent.Button();
        button.Click += click;
        Face(button, click);
        return button;
    }

    private static Fluent.ToggleButton CheckToggle(RoutedEventHandler changed)
    {
        // Both state events share the one handler, so it runs on every change of IsChecked in
        // either direction, whether from a click or from code.
        var toggle = new Fluent.ToggleButton();
        toggle.Checked += changed;
        toggle.Unchecked += changed;
        Face(toggle, changed);
        return toggle;
    }

    private static WpfControls.Button LinkButton(RoutedEventHandler click)
    {
        var button = new WpfControls.Button();
        button.Click += click;
        Face(button, click);
        return button;
    }

    /// <summary>
    /// Items are typed as object so that Fluent buttons, toggles and the DropDownButton can go into
    /// one call; they keep argument order.
    /// </summary>
    private static RibbonGroupBox Group(params object[] items)
    {
        var group = new RibbonGroupBox();
        foreach (var item in items)
            group.Items.Add(item);
        return group;
    }

    private static RibbonTabItem Tab(params RibbonGroupBox[] groups)
    {
        var tab = new RibbonTabItem();
        foreach (var group in groups)
            tab.Groups.Add(group);
        return tab;
    }

    /// <summary>
    /// Children are added left to right in argument order; with no arguments it returns an empty
    /// horizontal panel.
    /// </summary>
    private static WpfControls.StackPanel SideBySide(params UIElement[] children)
    {
        var panel = new WpfControls.StackPanel { Orientation = WpfControls.Orientation.Horizontal };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    // Children stack from the top; the last one fills what remains.
    private static WpfControls.DockPanel TopDown(params UIElement[] children)
    {
        // All children except the last dock to the top, and the last gets no dock, so
        // LastChildFill, true by default, stretches it. For TopDown(a, b, c), a and b dock on top
        // and c fills; with one child that child fills the panel, and with none the panel is
        // empty.
        var panel = new WpfControls.DockPanel();
        for (var i = 0; i < children.Length; i++)
        {
            if (i < children.Length - 1)
                WpfControls.DockPanel.SetDock(children[i], WpfControls.Dock.Top);
            panel.Children.Add(children[i]);
        }
        return panel;
    }

    /// <summary>
    /// With no row or column definitions the Grid has a single cell, so every child overlaps there
    /// and each later child draws over the earlier ones.
    /// </summary>
    private static WpfControls.Grid Layered(params UIElement[] children)
    {
        var grid = new WpfControls.Grid();
        foreach (var child in children)
            grid.Children.Add(child);
        return grid;
    }

    /// <summary>
    /// Sets the attached Grid.Column and returns the element with its own type, for use inline. The
    /// value only counts once the element is in a Grid, and an index past the last defined column
    /// is treated as the last one.
    /// </summary>
    private static T At<T>(T element, int column) where T : UIElement
    {
        WpfControls.Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Same as At, for the attached Grid.Row.
    /// </summary>
    private static T InRow<T>(T element, int row) where T : UIElement
    {
        WpfControls.Grid.SetRow(element, row);
        return element;
    }

    /// <summary>
    /// The attached Dock value only counts inside a DockPanel, where the order children are added
    /// decides which of them claims each edge first.
    /// </summary>
    private static T Docked<T>(T element, WpfControls.Dock dock) where T : UIElement
    {
        WpfControls.DockPanel.SetDock(element, dock);
        return element;
    }
}
