using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Studio.App;

/// <summary>
/// The Relativity window's controls, built in code: the page rail on the left, the connection and
/// workspace bar across the top, the five pages and the result box in the middle, and the footer
/// with Help, the status line and Back / the extras / the page's own button / Close.
/// </summary>
public partial class RelativityWindow
{
    private StackPanel PageRail = null!;
    private DockPanel WorkspaceBar = null!;
    private ComboBox ConnectionCombo = null!;
    private SearchPicker WorkspacePicker = null!;
    private TextBlock BarStatusText = null!;
    private Button BarLink = null!;

    private StackPanel ConnectionsPage = null!;
    private ListBox ConnectionList = null!;
    private TextBlock NoConnectionsText = null!;
    private TextBlock ConnFormTitle = null!;
    private TextBox ConnName = null!;
    private TextBox ConnHost = null!;
    private Expander ConnAdvanced = null!;
    private TextBox ConnApiAddress = null!;
    private TextBox ConnSignInAddress = null!;
    private RadioButton PlatformOne = null!;
    private RadioButton PlatformServer = null!;
    private ComboBox AuthCombo = null!;
    private StackPanel ClientIdPanel = null!;
    private TextBox ConnClientId = null!;
    private TextBlock ClientIdHint = null!;
    private StackPanel SecretPanel = null!;
    private PasswordBox ConnSecret = null!;
    private StackPanel UserPanel = null!;
    private TextBox ConnUser = null!;
    private PasswordBox ConnPassword = null!;
    private TextBlock SecretHint = null!;
    private StackPanel BrowserPanel = null!;
    private TextBlock RedirectText = null!;
    private TextBlock WebLoginHint = null!;
    private Button DeleteConnButton = null!;
    private Border TestResultBox = null!;
    private TextBlock TestResultIcon = null!;
    private Run TestResultText = null!;
    private Hyperlink TestDetailsLink = null!;

    private ScrollViewer GetPage = null!;
    private ComboBox GetTypeCombo = null!;
    private TextBlock GetTypeHint = null!;
    private StackPanel GetSearchPanel = null!;
    private SearchPicker GetSearchPicker = null!;
    private StackPanel GetFromSearchBar = null!;
    private ProgressBar GetFromSearchSpinner = null!;
    private TextBlock GetFromSearchText = null!;
    private TextBox GetSearch = null!;
    private CheckBox GetTickedOnly = null!;
    private ListBox GetFieldList = null!;
    private TextBlock GetFieldCount = null!;
    private ComboBox GetIdentifierCombo = null!;
    private StackPanel GetFamilyPanel = null!;
    private ComboBox GetParentCombo = null!;
    private StackPanel GetFilesCard = null!;
    private ComboBox GetTextCombo = null!;
    private CheckBox GetNatives = null!;
    private ComboBox GetImagesCombo = null!;
    private StackPanel GetProductionPanel = null!;
    private ComboBox GetProductionCombo = null!;
    private TextBox GetFolderBox = null!;

    private ScrollViewer LoadPage = null!;
    private TextBlock LoadDescription = null!;
    private ComboBox LoadScopeCombo = null!;
    private ComboBox LoadModeCombo = null!;
    private StackPanel LoadMultiPanel = null!;
    private ComboBox LoadMultiCombo = null!;
    private ComboBox LoadIdentifierCombo = null!;
    private ComboBox LoadKeyCombo = null!;
    private DataGrid LoadMapGrid = null!;
    private CheckBox LoadNatives = null!;
    private CheckBox LoadImages = null!;
    private ComboBox LoadTextCombo = null!;
    private CheckBox LoadTextInline = null!;
    private ComboBox LoadEncodingCombo = null!;
    private ComboBox LoadProductionCombo = null!;
    private TextBlock LoadDestinationText = null!;
    private ComboBox LoadFolderCombo = null!;
    private ComboBox LoadGroupCombo = null!;
    private ComboBox LoadJobsCombo = null!;
    private CheckBox LoadCopyFiles = null!;
    private TextBox LoadStagingBox = null!;
    private TextBox LoadServerPathBox = null!;
    private TextBlock LoadServerPathHint = null!;
    private TextBox LoadVolumeBox = null!;

    private ScrollViewer OverlayPage = null!;
    private ComboBox OverlayScopeCombo = null!;
    private ComboBox OverlayKeyCombo = null!;
    private ComboBox OverlayProjectKeyCombo = null!;
    private CheckBox OverlayUseLinks = null!;
    private DataGrid OverlayMapGrid = null!;
    private CheckBox OverlayBlankClear = null!;
    private CheckBox OverlayMerge = null!;

    private ScrollViewer CheckPage = null!;
    private ComboBox CheckProductionCombo = null!;
    private RadioButton CheckByIdentifier = null!;
    private RadioButton CheckByBates = null!;
    private ComboBox CheckProjectKeyCombo = null!;
    private TextBox CheckSearch = null!;
    private ListBox CheckCodingList = null!;
    private ComboBox CheckPrivilegeCombo = null!;
    private StackPanel CheckWithheldPanel = null!;
    private TextBlock CheckWithheldLabel = null!;
    private ListBox CheckWithheldList = null!;
    private TextBox CheckWithheldBox = null!;
    private TextBlock CheckWithheldHint = null!;
    private CheckBox CheckAllowRedacted = null!;

    private Grid ResultPage = null!;
    private RowDefinition ResultTextRow = null!;
    private RowDefinition ResultGridRow = null!;
    private ScrollViewer ResultScroll = null!;
    private TextBlock ResultTitle = null!;
    private TextBlock ResultSummary = null!;
    private WrapPanel ResultTiles = null!;
    private StackPanel ResultSections = null!;
    private StackPanel StepsPanel = null!;
    private TextBox StepsBox = null!;
    private DataGrid FindingsGrid = null!;

    private StackPanel LoadingPanel = null!;
    private TextBlock LoadingTitle = null!;
    private TextBlock LoadingText = null!;
    private TextBlock NoProjectText = null!;

    private TextBlock StatusText = null!;
    private TextBlock ProblemText = null!;
    private Button BackButton = null!;
    private Button Extra1Button = null!;
    private Button Extra2Button = null!;
    private Button ActionButton = null!;
    private Button CloseButton = null!;

    /// <summary>
    /// Builds the whole tree before the constructor sets any choice, so every handler finds its
    /// controls in place; handlers are wired as each control is made.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Relativity";
        Width = 1040;
        Height = 740;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        PageRail = new StackPanel();
        var rail = new Border { Width = 230, Background = (Brush)FindResource("Ink"), Padding = new Thickness(0, 12, 0, 0), Child = PageRail };

        BuildWorkspaceBar();
        BuildConnectionsPage();
        BuildGetPage();
        BuildLoadPage();
        BuildOverlayPage();
        BuildCheckPage();
        BuildResultPage();

        LoadingTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        LoadingText = Hint("");
        LoadingPanel = Stack(LoadingTitle, LoadingText, new ProgressBar { IsIndeterminate = true, Height = 4, Width = 240, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) });
        LoadingPanel.Margin = new Thickness(20);
        LoadingPanel.Visibility = Visibility.Collapsed;
        NoProjectText = Hint("Open a workspace first: this page works with the documents in it.");
        NoProjectText.Margin = new Thickness(20);
        NoProjectText.Visibility = Visibility.Collapsed;

        var pages = new Grid();
        foreach (UIElement page in new UIElement[] { ConnectionsPage, GetPage, LoadPage, OverlayPage, CheckPage, ResultPage, LoadingPanel, NoProjectText })
            pages.Children.Add(page);

        StatusText = new TextBlock { Foreground = (Brush)FindResource("TextMuted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        ProblemText = new TextBlock { Foreground = (Brush)FindResource("Danger"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        BackButton = FooterButton("Change settings", Back_Click);
        Extra1Button = FooterButton("", Extra1_Click);
        Extra2Button = FooterButton("", Extra2_Click);
        ActionButton = FooterButton("", Action_Click);
        ActionButton.Style = (Style)FindResource("PrimaryButton");
        CloseButton = FooterButton("Close", Close_Click);
        var buttons = Row(BackButton, Extra1Button, Extra2Button, ActionButton, CloseButton);
        DockPanel.SetDock(buttons, Dock.Right);
        var help = FooterButton("Help", Help_Click);
        DockPanel.SetDock(help, Dock.Left);
        var footer = new DockPanel { Margin = new Thickness(16, 8, 16, 12) };
        footer.Children.Add(buttons);
        footer.Children.Add(help);
        footer.Children.Add(Stack(ProblemText, StatusText));

        var right = new DockPanel();
        DockPanel.SetDock(WorkspaceBar, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(WorkspaceBar);
        right.Children.Add(footer);
        right.Children.Add(pages);

        var shell = new DockPanel();
        DockPanel.SetDock(rail, Dock.Left);
        shell.Children.Add(rail);
        shell.Children.Add(right);
        Content = shell;
    }

    private void BuildWorkspaceBar()
    {
        ConnectionCombo = new ComboBox { Width = 200 };
        ConnectionCombo.SelectionChanged += ConnectionCombo_SelectionChanged;
        WorkspacePicker = new SearchPicker { Width = 320 };
        BarStatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 0, 0) };
        BarLink = LinkButton("Connections", (_, _) => ShowPage(RelativityPage.Connections));
        BarLink.Visibility = Visibility.Collapsed;
        WorkspaceBar = new DockPanel { Margin = new Thickness(16, 12, 16, 8) };
        var pickers = Row(Hint("Connection"), ConnectionCombo, Hint("Workspace"), WorkspacePicker);
        DockPanel.SetDock(pickers, Dock.Left);
        WorkspaceBar.Children.Add(pickers);
        WorkspaceBar.Children.Add(Row(BarStatusText, BarLink));
    }

    private void BuildConnectionsPage()
    {
        ConnectionList = new ListBox { Width = 260, MinHeight = 300, ItemTemplate = ConnectionTemplate() };
        ConnectionList.SelectionChanged += ConnectionList_SelectionChanged;
        NoConnectionsText = Hint("No connections yet. Fill in the form to add one.");
        var list = Stack(ConnectionList, NoConnectionsText, LinkButton("New connection", NewConnection_Click));

        ConnFormTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        ConnName = new TextBox();
        ConnHost = new TextBox();
        ConnApiAddress = new TextBox();
        ConnSignInAddress = new TextBox();
        ConnAdvanced = new Expander
        {
            Header = "Other addresses",
            Content = Stack(Labeled("Address of the REST API (when it isn't at the Relativity address)", ConnApiAddress),
                Labeled("Address of the sign-in page (when it isn't at the Relativity address)", ConnSignInAddress)),
        };
        PlatformOne = new RadioButton { Content = "RelativityOne", GroupName = "Platform", Margin = new Thickness(0, 0, 16, 0) };
        PlatformServer = new RadioButton { Content = "Relativity Server", GroupName = "Platform" };
        AuthCombo = new ComboBox();
        AuthCombo.SelectionChanged += AuthCombo_SelectionChanged;
        ConnClientId = new TextBox();
        ClientIdHint = Hint("");
        ClientIdPanel = Stack(Labeled("Client ID", ConnClientId), ClientIdHint);
        ConnSecret = new PasswordBox();
        SecretPanel = Stack(Labeled("Client secret", ConnSecret));
        ConnUser = new TextBox();
        ConnPassword = new PasswordBox();
        UserPanel = Stack(Labeled("User name", ConnUser), Labeled("Password", ConnPassword));
        SecretHint = Hint("");
        RedirectText = new TextBlock { FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
        BrowserPanel = Stack(Hint("The OAuth2 client must have this redirect address:"), Row(RedirectText, LinkButton("Copy", CopyRedirect_Click)));
        WebLoginHint = Hint("Relativity's own login page opens in a window; sign in there as you do in your browser.");

        TestResultIcon = new TextBlock { FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 16, Margin = new Thickness(0, 0, 8, 0) };
        TestResultText = new Run();
        TestDetailsLink = new Hyperlink(new Run("Technical details"));
        TestDetailsLink.Click += TestDetails_Click;
        var testText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        testText.Inlines.Add(TestResultText);
        testText.Inlines.Add(TestDetailsLink);
        var testRow = new DockPanel();
        DockPanel.SetDock(TestResultIcon, Dock.Left);
        testRow.Children.Add(TestResultIcon);
        testRow.Children.Add(testText);
        TestResultBox = new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 12, 0, 0), Child = testRow, Visibility = Visibility.Collapsed };

        DeleteConnButton = FooterButton("Delete", DeleteConnection_Click);
        var form = Stack(ConnFormTitle,
            Labeled("Name", ConnName),
            Labeled("Relativity address, for example https://yourfirm.relativity.one", ConnHost),
            Labeled("Platform", Row(PlatformOne, PlatformServer)),
            ConnAdvanced,
            Labeled("How to sign in", AuthCombo),
            ClientIdPanel, SecretPanel, UserPanel, SecretHint, BrowserPanel, WebLoginHint,
            Row(FooterButton("Save", SaveConnection_Click), FooterButton("Test", TestConnection_Click), DeleteConnButton),
            TestResultBox);
        form.Margin = new Thickness(20, 0, 0, 0);
        form.Width = 460;

        ConnectionsPage = Row(list, form);
        ConnectionsPage.Margin = new Thickness(20);
        ConnectionsPage.VerticalAlignment = VerticalAlignment.Top;
    }

    private void BuildGetPage()
    {
        GetTypeCombo = new ComboBox();
        GetTypeCombo.SelectionChanged += GetTypeCombo_SelectionChanged;
        GetTypeHint = Hint("");
        GetSearchPicker = new SearchPicker();
        GetFromSearchSpinner = new ProgressBar { IsIndeterminate = true, Width = 46, Height = 4, Margin = new Thickness(0, 0, 8, 0) };
        GetFromSearchText = Hint("");
        GetFromSearchBar = Row(GetFromSearchSpinner, GetFromSearchText);
        GetFromSearchBar.Visibility = Visibility.Collapsed;
        GetSearchPanel = Stack(Labeled("Which documents", GetSearchPicker), GetFromSearchBar);

        GetSearch = new TextBox { Width = 220 };
        GetSearch.TextChanged += GetSearch_TextChanged;
        GetTickedOnly = new CheckBox { Content = "Ticked only", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        GetTickedOnly.Click += GetTickedOnly_Click;
        GetFieldList = new ListBox { Height = 220, ItemTemplate = TickTemplate(true) };
        GetFieldCount = Hint("");
        GetIdentifierCombo = new ComboBox();
        GetParentCombo = new ComboBox();
        GetFamilyPanel = Stack(Labeled("The field that names each document's parent", GetParentCombo));

        GetTextCombo = new ComboBox();
        GetNatives = new CheckBox { Content = "Download the natives" };
        GetImagesCombo = new ComboBox();
        GetImagesCombo.SelectionChanged += GetImagesCombo_SelectionChanged;
        GetProductionCombo = new ComboBox();
        GetProductionPanel = Stack(Labeled("Production", GetProductionCombo));
        GetProductionPanel.Visibility = Visibility.Collapsed;
        GetFolderBox = new TextBox { Width = 360 };
        GetFilesCard = Stack(Labeled("Save each document's text from", GetTextCombo), GetNatives,
            Labeled("Images", GetImagesCombo), GetProductionPanel,
            Labeled("Save the files in", Row(GetFolderBox, LinkButton("Browse…", GetBrowse_Click))));

        GetPage = Page(
            Labeled("What to bring in", GetTypeCombo), GetTypeHint,
            GetSearchPanel,
            Labeled("Fields", Row(GetSearch, GetTickedOnly, LinkButton("Tick all", GetAll_Click), LinkButton("Tick none", GetNone_Click))),
            GetFieldList, GetFieldCount,
            Labeled("The field that becomes the DocID", GetIdentifierCombo),
            GetFamilyPanel, GetFilesCard);
    }

    private void BuildLoadPage()
    {
        LoadDescription = Hint("");
        LoadScopeCombo = new ComboBox();
        LoadModeCombo = new ComboBox();
        LoadModeCombo.SelectionChanged += LoadModeCombo_SelectionChanged;
        LoadMultiCombo = new ComboBox();
        LoadMultiPanel = Stack(Labeled("Multiple-choice fields", LoadMultiCombo));
        LoadIdentifierCombo = new ComboBox();
        LoadKeyCombo = new ComboBox();
        LoadMapGrid = MapGrid();
        LoadNatives = new CheckBox { Content = "Natives", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        LoadImages = new CheckBox { Content = "Images", IsChecked = true };
        LoadTextCombo = new ComboBox();
        LoadTextInline = new CheckBox { Content = "Put the text in the load file itself, not in text files" };
        LoadEncodingCombo = new ComboBox();
        LoadProductionCombo = new ComboBox();
        LoadDestinationText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        LoadFolderCombo = new ComboBox();
        LoadGroupCombo = new ComboBox();
        LoadJobsCombo = new ComboBox();
        LoadCopyFiles = new CheckBox { Content = "Copy the files into Relativity's file repository" };
        LoadStagingBox = new TextBox { Width = 360 };
        LoadServerPathBox = new TextBox { Width = 360 };
        LoadServerPathHint = Hint("");
        LoadVolumeBox = new TextBox { Width = 160, Text = "LOAD001" };

        LoadPage = Page(LoadDescription,
            Labeled("Which documents", LoadScopeCombo),
            Labeled("What the load does", LoadModeCombo), LoadMultiPanel,
            Labeled("Relativity's identifier field", LoadIdentifierCombo),
            Labeled("Find the documents already there by", LoadKeyCombo),
            Labeled("Columns", Row(LinkButton("Match by name", LoadMatch_Click), LinkButton("Send none", LoadClear_Click))),
            LoadMapGrid,
            Labeled("Files", Row(LoadNatives, LoadImages)),
            Labeled("Text goes into", LoadTextCombo), LoadTextInline,
            Labeled("Text encoding", LoadEncodingCombo),
            Labeled("Are these produced images?", LoadProductionCombo),
            Labeled("Destination folder", Row(LoadDestinationText, LinkButton("Choose…", LoadDestination_Click))),
            Labeled("Folders", LoadFolderCombo),
            Labeled("Group identifier", LoadGroupCombo),
            Labeled("Import jobs", LoadJobsCombo),
            LoadCopyFiles,
            Labeled("Write the load files to", Row(LoadStagingBox, LinkButton("Browse…", LoadBrowse_Click))),
            Labeled("The same folder as Relativity sees it", LoadServerPathBox), LoadServerPathHint,
            Labeled("Volume name", LoadVolumeBox));
    }

    private void BuildOverlayPage()
    {
        OverlayScopeCombo = new ComboBox();
        OverlayKeyCombo = new ComboBox();
        OverlayProjectKeyCombo = new ComboBox();
        OverlayUseLinks = new CheckBox { Content = "Use the links from Relativity where documents came from there", IsChecked = true };
        OverlayMapGrid = MapGrid();
        OverlayBlankClear = new CheckBox { Content = "Clear the value in Relativity where this workspace's is blank" };
        OverlayMerge = new CheckBox { Content = "Add multiple-choice values to the ones already there" };

        OverlayPage = Page(
            Labeled("Which documents", OverlayScopeCombo),
            Labeled("Find them in Relativity by", OverlayKeyCombo),
            Labeled("Using this workspace's", OverlayProjectKeyCombo),
            OverlayUseLinks,
            Labeled("Fields to send", Row(LinkButton("Match by name", OverlayMatch_Click), LinkButton("Send none", OverlayNone_Click))),
            OverlayMapGrid,
            OverlayBlankClear, OverlayMerge);
    }

    private void BuildCheckPage()
    {
        CheckProductionCombo = new ComboBox();
        CheckByIdentifier = new RadioButton { Content = "Identifier", GroupName = "CheckMatch", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        CheckByIdentifier.Click += CheckMatch_Click;
        CheckByBates = new RadioButton { Content = "First Bates number", GroupName = "CheckMatch" };
        CheckByBates.Click += CheckMatch_Click;
        CheckProjectKeyCombo = new ComboBox();
        CheckSearch = new TextBox { Width = 220 };
        CheckSearch.TextChanged += CheckSearch_TextChanged;
        CheckCodingList = new ListBox { Height = 180, ItemTemplate = TickTemplate(true) };
        CheckPrivilegeCombo = new ComboBox();
        CheckPrivilegeCombo.SelectionChanged += CheckPrivilegeCombo_SelectionChanged;
        CheckWithheldLabel = new TextBlock { Text = "Withheld means", Margin = new Thickness(0, 8, 0, 4) };
        CheckWithheldList = new ListBox { MaxHeight = 160, ItemTemplate = TickTemplate(false), Visibility = Visibility.Collapsed };
        CheckWithheldBox = new TextBox { Visibility = Visibility.Collapsed };
        CheckWithheldHint = Hint("");
        CheckWithheldPanel = Stack(CheckWithheldLabel, CheckWithheldList, CheckWithheldBox, CheckWithheldHint);
        CheckAllowRedacted = new CheckBox { Content = "A privileged document produced with redactions is fine", IsChecked = true };

        CheckPage = Page(
            Labeled("Production", CheckProductionCombo),
            Labeled("Match the documents by", Row(CheckByIdentifier, CheckByBates)),
            Labeled("This workspace's key", CheckProjectKeyCombo),
            Labeled("Coding to compare", Row(CheckSearch, LinkButton("Tick none", CheckNone_Click))),
            CheckCodingList,
            Labeled("Privilege field", CheckPrivilegeCombo),
            CheckWithheldPanel, CheckAllowRedacted);
    }

    private void BuildResultPage()
    {
        ResultTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold };
        ResultSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        ResultTiles = new WrapPanel();
        ResultSections = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        StepsBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
        StepsPanel = Stack(new TextBlock { Text = "Loading with the Relativity Desktop Client", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) }, StepsBox);
        StepsPanel.Visibility = Visibility.Collapsed;
        ResultScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Stack(ResultTitle, ResultSummary, ResultTiles, ResultSections, StepsPanel) };

        FindingsGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        // The findings and the load preview's rows both come as five values, a to e.
        foreach (var (path, header) in new[] { ("a", "Finding"), ("b", "Document"), ("c", "First page"), ("d", "Last page"), ("e", "More") })
            FindingsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });

        ResultTextRow = new RowDefinition();
        ResultGridRow = new RowDefinition { Height = new GridLength(0) };
        ResultPage = new Grid { Margin = new Thickness(20), Visibility = Visibility.Collapsed };
        ResultPage.RowDefinitions.Add(ResultTextRow);
        ResultPage.RowDefinitions.Add(ResultGridRow);
        Grid.SetRow(FindingsGrid, 1);
        ResultPage.Children.Add(ResultScroll);
        ResultPage.Children.Add(FindingsGrid);
    }

    // ----- Small builders -----

    private static ScrollViewer Page(params UIElement[] children)
    {
        var stack = Stack(children);
        stack.Margin = new Thickness(20, 8, 20, 20);
        stack.MaxWidth = 720;
        stack.HorizontalAlignment = HorizontalAlignment.Left;
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack, Visibility = Visibility.Collapsed };
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Labeled(string label, UIElement control) =>
        Stack(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) }, control);

    private TextBlock Hint(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextMuted"),
        Margin = new Thickness(0, 4, 8, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    private Button LinkButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Style = (Style)FindResource("TextLink"), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    private static Button FooterButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, MinWidth = 84, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += click;
        return button;
    }

    /// <summary>A tick box per row, bound to the item's IsChecked and Name, and its type where it has one.</summary>
    private static DataTemplate TickTemplate(bool withType)
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var tick = new FrameworkElementFactory(typeof(CheckBox));
        tick.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        tick.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
        row.AppendChild(tick);
        if (withType)
        {
            var type = new FrameworkElementFactory(typeof(TextBlock));
            type.SetBinding(TextBlock.TextProperty, new Binding("TypeText"));
            type.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
            type.SetValue(MarginProperty, new Thickness(10, 0, 0, 0));
            row.AppendChild(type);
        }
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>A connection row: its name, its kind, and the warning when its secret must be typed again.</summary>
    private static DataTemplate ConnectionTemplate()
    {
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(MarginProperty, new Thickness(2, 4, 2, 4));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var kind = new FrameworkElementFactory(typeof(TextBlock));
        kind.SetBinding(TextBlock.TextProperty, new Binding("Kind"));
        kind.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        var warning = new FrameworkElementFactory(typeof(TextBlock));
        warning.SetBinding(TextBlock.TextProperty, new Binding("Warning"));
        warning.SetBinding(VisibilityProperty, new Binding("WarningVisibility"));
        warning.SetValue(TextBlock.ForegroundProperty, Brushes.Firebrick);
        stack.AppendChild(name);
        stack.AppendChild(kind);
        stack.AppendChild(warning);
        return new DataTemplate { VisualTree = stack };
    }

    /// <summary>The column map: send or not, the column, the Relativity field picked for it, and why it can't go there.</summary>
    private static DataGrid MapGrid()
    {
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MaxHeight = 320, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Send", Binding = new Binding("Send") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        grid.Columns.Add(new DataGridTextColumn { Header = "Column", Binding = new Binding("Display"), IsReadOnly = true });
        var picker = new FrameworkElementFactory(typeof(ComboBox));
        picker.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        picker.SetBinding(Selector.SelectedItemProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        grid.Columns.Add(new DataGridTemplateColumn { Header = "Relativity field", Width = 240, CellTemplate = new DataTemplate { VisualTree = picker } });
        grid.Columns.Add(new DataGridTextColumn { Header = "Note", Binding = new Binding("Note"), IsReadOnly = true });
        return grid;
    }
}
