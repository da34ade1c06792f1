/*
 * Shows a document's native file inside the viewer panel and builds the panel's whole control tree
 * in code. LoadNative tries display routes in a fixed order and stops at the first that works:
 * media player, spreadsheet view, the Windows preview handler for Office types, the browser
 * control fed by NativeRenderer, a plain text box, and finally the preview host. A counter,
 * _nativeVersion, is raised on each load and checked after every await, so an older, slower load
 * cannot overwrite a newer one. InitializeComponent wires every control to its handler through
 * small factory helpers and stacks the content views in one grid cell. Buttons open the native
 * file after a warning or show it in Explorer, and ReadExtractedText loads text files for display
 * up to a size limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.Formats;
using Studio.Formats.Natives;
using Studio.Relativity;

namespace Studio.App;

public partial class ViewerPanel : UserControl
{
    private static readonly Brush ExhibitOn = Freeze(new SolidColorBrush(Color.FromRgb(227, 235, 246)));
    private static readonly Brush BoxFill = Freeze(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)));
    private static readonly Brush TextBoxFill = Freeze(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)));
    private static readonly Brush BoxEdge = Freeze(new SolidColorBrush(Color.FromRgb(180, 35, 24)));
    private static readonly Brush DrawEdge = Freeze(new SolidColorBrush(Color.FromRgb(15, 82, 87)));
    private static readonly Brush ModeOn = Freeze(new SolidColorBrush(Color.FromRgb(213, 232, 233)));
    private static readonly Brush ModeEdge = Freeze(new SolidColorBrush(Color.FromRgb(15, 82, 87)));

    private static readonly string PreviewFolder = Path.Combine(Path.GetTempPath(), "Begdocs redacted previews");

    /// <summary>
    /// Matched against Path.GetExtension, which includes the leading dot; the comparer ignores
    /// case, so ".DOCX" also matches.
    /// </summary>
    private static readonly HashSet<string> OfficeKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx", ".rtf",
        ".xls", ".xlsx", ".xlsm", ".xlsb",
        ".ppt", ".pptx", ".pptm", ".pps", ".ppsx",
    };

    /// <summary>
    /// Files of these kinds are put straight into the text box, but only when smaller than
    /// MaxTextBytes.
    /// </summary>
    private static readonly HashSet<string> PlainTextKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".log", ".xml", ".json", ".ini", ".cfg", ".md", ".dat", ".tsv", ".sql", ".yaml", ".yml",
    };

    // --- The native file, shown inside the app -------------------------

    private async void LoadNative()
    {
        // Every later check of version != _nativeVersion ends this load once a newer call has
        // started, so a slow render of the previous document never replaces the current one.
        int version = ++_nativeVersion;
        string? path = _doc?.Native?.Path;

        // An empty string stands in for a missing path, so the icon lookup still gets an extension
        // to work with.
        var (glyph, glyphBrush) = FileIcons.For(Path.GetExtension(path ?? ""));
        NativeGlyph.Text = glyph;
        NativeGlyph.Foreground = glyphBrush;
        // Every display surface is cleared before a route is chosen, so nothing from the previous
        // file stays visible, whichever route wins.
        NativeHost.Unload();
        NativeWeb.Clear();
        NativeText.Visibility = NativeWeb.Visibility = NativeHost.Visibility = Visibility.Collapsed;
        HideMedia();

        if (path is null)
        {
            NativeName.Text = "No native file";
            NativeDetails.Text = "";
            NativeActions.Visibility = Visibility.Collapsed;
            ShowNativeMessage("This document has no native (original) file linked to it.", "");
            return;
        }

        NativeName.Text = Path.GetFileName(path);
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            NativeDetails.Text = "Not found";
            NativeActions.Visibility = Visibility.Collapsed;
            ShowNativeMessage("The file isn't there. It may have been moved, or the drive may not be connected.", path);
            return;
        }

        // Size(5242880) gives "5.0 MB"; the date uses the current culture's month names.
        NativeDetails.Text = $"{Size(info.Length)}  ·  changed {info.LastWriteTime:d MMM yyyy}";
        NativeActions.Visibility = Visibility.Visible;
        NativeMessagePanel.Visibility = Visibility.Collapsed;

        // Recordings go to the media player and skip every other route.
        if (IsRecording(path))
        {
            ShowMedia(path);
            return;
        }

        _sheetPath = null;
        if (IsSpreadsheet(path))
        {
            // A false result falls through to the later routes, unless a newer load has started
            // meanwhile; the web control is hidden first in case the spreadsheet attempt left it
            // showing.
            if (await ShowSpreadsheet(path, version, false))
                return;
            if (version != _nativeVersion)
                return;
            NativeWeb.Visibility = Visibility.Collapsed;
        }

        // Office files go to the preview handler first, when Windows has one.
        string? officeProblem = null;
        if (OfficeKinds.Contains(Path.GetExtension(path)))
        {
            if (NativePreview.HandlerFor(Path.GetExtension(path)) is { } handler)
            {
                NativeHost.Visibility = Visibility.Visible;
                // The call is queued at Loaded priority, which runs after pending layout and
                // render work, so the host made visible just above has been laid out when Show
                // runs.
                var shown = await Dispatcher.InvokeAsync(() =>
                {
                    // Check again once queued: the lawyer may have moved on
                    // to another file or tab in the meantime.
                    if (version != _nativeVersion || NativeTab.IsChecked != true)
                        return true;
                    var ok = NativeHost.Show(path, out var problem);
                    officeProblem = problem;
                    return ok;
                }, DispatcherPriority.Loaded);
                // The stale-check inside the lambda returns true, so a superseded load leaves here
                // without touching anything; a refused show hides the host and keeps officeProblem
                // for the final message.
                if (version != _nativeVersion || shown)
                    return;
                NativeHost.Visibility = Visibility.Collapsed;
            }
        }

        NativeRendering rendering;
        try
        {
            // Rendering runs on a thread-pool thread. I/O and access errors become a None
            // rendering whose Note is the exception text, which the last step shows to the user.
            rendering = await Task.Run(() => NativeRenderer.Render(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            rendering = new NativeRendering(NativeMode.None, null, ex.Message);
        }
        if (version != _nativeVersion)
            return;

        // Web content (email, saved web page) goes to the browser control.
        if (rendering.Mode != NativeMode.None)
        {
            // File mode sends the file itself, while any other mode other than None must
            // carry Html, which is dereferenced without a check.
            NativeWeb.Visibility = Visibility.Visible;
            // Send the file itself, or the rendered HTML, and fall through if
            // the browser control refuses.
            bool sent = rendering.Mode == NativeMode.File
                ? await NativeWeb.ShowFile(path)
                : await NativeWeb.ShowHtml(rendering.Html!);
            if (version != _nativeVersion)
                return;
            if (sent)
                return;
            NativeWeb.Visibility = Visibility.Collapsed;
        }

        // Plain text and logs are shown as they are, if they aren't too big.
        if (PlainTextKinds.Contains(Path.GetExtension(path)) && info.Length < MaxTextBytes)
        {
            // The size check above bounds this synchronous read on the UI thread.
            var encoding = TextEncodings.Detect(path);
            NativeText.Text = File.ReadAllText(path, encoding);
            NativeText.Visibility = Visibility.Visible;
            return;
        }

        // Everything else: the preview host, on the UI thread, once the
        // steps above have ruled the content out.
        NativeHost.Visibility = Visibility.Visible;
        // This step is queued rather than awaited. It checks the current path instead of the
        // version, and the closure keeps rendering and officeProblem. The message shows the first
        // non-null reason in the order render note, web problem, Office handler problem, host
        // problem.
        Dispatcher.BeginInvoke(() =>
        {
            if (_doc?.Native?.Path != path || NativeTab.IsChecked != true)
                return;   // left the file, or the tab, since this was queued
            if (NativeHost.Show(path, out var problem))
                return;
            NativeHost.Visibility = Visibility.Collapsed;
            var detail = rendering.Note ?? NativeWeb.Problem ?? officeProblem ?? problem ?? "";
            ShowNativeMessage(detail + "\nUse the open button above to see it in its own program.", path);
        }, DispatcherPriority.Loaded);
    }

    private void ShowNativeMessage(string message, string path)
    {
        NativeMessage.Text = message;
        NativePath.Text = path;
        NativeMessagePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Thresholds use 1024. 900 gives "900 bytes", 2048 gives "2 KB", and 5242880 gives "5.0 MB".
    /// KB values are rounded to whole numbers.
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes:N0} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:N0} KB",
        _ => $"{bytes / 1024.0 / 1024.0:N1} MB",
    };

    /// <summary>
    /// Does nothing if no native file is linked or the file is gone. Otherwise the file opens only
    /// when the user picks the primary button in the warning.
    /// </summary>
    private void OpenNative_Click(object sender, RoutedEventArgs e)
    {
        var path = _doc?.Native?.Path;
        if (path is null || !File.Exists(path))
            return;

        // Word, Outlook and Excel run macros and follow links inside the file, so
        // this only ever happens on a deliberate click.
        if (IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question,
                "Open the native file?",
                $"{Path.GetFileName(path)} will open in whatever program Windows uses for "
                + $"{Path.GetExtension(path)} files. Only open files you trust; emails and "
                + "documents from a production can contain links or macros.",
                "Open", null, "Cancel", null) != IdDialogChoice.Primary)
            return;

        try
        {
            // UseShellExecute makes Windows pick the program associated with the extension; when
            // there is none, Process.Start throws Win32Exception, which the handler below reports.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem,
                "The file couldn't be opened.",
                "Windows doesn't have a program set up for this kind of file.",
                "OK", null, null, ex.Message);
        }
    }

    private void ShowNative_Click(object sender, RoutedEventArgs e)
    {
        var path = _doc?.Native?.Path;
        // The /select switch opens the containing folder with the file highlighted; the quotes
        // keep paths with spaces as one argument.
        if (path is not null && File.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    /// Reads a text file for display, cut off at the size limit. A ® in
    /// this text stands for a line break, so those become real ones.
    internal static string ReadExtractedText(string file)
    {
        // The limit is in bytes but the buffer counts chars. A multibyte file decodes to fewer
        // chars than its length, and read trims the unused tail. For example, a 10-byte UTF-8 file
        // holding five two-byte letters gives read = 5.
        var info = new FileInfo(file);
        // The third argument lets a byte-order mark override the detected encoding.
        using var reader = new StreamReader(file, TextEncodings.Detect(file), true);
        var buffer = new char[(int)Math.Min(info.Length, MaxTextBytes)];
        int read = reader.ReadBlock(buffer, 0, buffer.Length);
        string text = new string(buffer, 0, read).Replace('®', '\n');
        // The note is added only when the byte length exceeds the limit. An empty file gives an
        // empty buffer and returns "".
        return info.Length > MaxTextBytes ? text + "\n\n[The rest is too long to show here.]" : text;
    }

    // --- Close and help -------------------------------------------------

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(Window.GetWindow(this), HelpTopics.Viewer);

    // --- Layout ---------------------------------------------------------

    private Border HeaderBar;
    /// <summary>
    /// These fields are set only in InitializeComponent, which must run before LoadNative or any
    /// handler uses them.
    /// </summary>
    private RadioButton ChatTab;
    private RadioButton NativeTab;
    private RadioButton ImagesTab;
    private RadioButton TextTab;
    private RadioButton TranslationTab;
    private Button MakeImagesButton;
    private TextBlock DocText;
    private DockPanel ImagesView;
    private Border FindTools;
    private TextBox FindRedactBox;
    private TextBlock PageText;
    private TextBox ZoomBox;
    private Slider ZoomSlider;
    private StackPanel EditTools;
    private Button RedactButton;
    private Border RedactSwatch;
    private TextBlock RedactButtonText;
    private Button RedactTypeButton;
    private Button WholePageButton;
    private Button UndoBoxButton;
    private Button ClearPageButton;
    private Button ExhibitButton;
    private TextBlock ExhibitButtonText;
    private Border ExhibitBar;
    private ComboBox ExhibitStyleCombo;
    private TextBox ExhibitLabelBox;
    private TextBlock ExhibitSizeText;
    private ColourPicker ExhibitColourPick;
    private ColourPicker ExhibitFillPick;
    private SpotPicker ExhibitSpotPick;
    private ColourPicker ExhibitOutlinePick;
    private Button ExhibitStampButton;
    private TextBlock ExhibitHint;
    private ListBox ThumbStrip;
    private ScrollViewer ImageScroll;
    private Grid PageFrame;
    private Image PageImage;
    private Canvas ZoomLayer;
    private Canvas RedactLayer;
    private Image ExhibitPreviewImage;
    private Canvas ExhibitLayer;
    private TextBlock ImageMessage;
    private DockPanel TextView;
    private TextBox TextFind;
    private TextBlock TextHits;
    private ComboBox TextSource;
    private TextBlock TextInfo;
    private TextBlock TextPosition;
    private TextBox TextBody;
    private TextBlock TextMessage;
    private DockPanel TranslationView;
    private TextBox TranslationFind;
    private TextBlock TranslationHits;
    private CheckBox SideBySide;
    private TextBlock TranslationInfo;
    private ColumnDefinition OriginalColumn;
    private DockPanel OriginalPane;
    private TextBlock OriginalHeader;
    private TextBox OriginalBody;
    private GridSplitter TranslationSplitter;
    private TextBlock TranslationHeader;
    private TextBox TranslationBody;
    private TextBlock TranslationMessage;
    private DockPanel NativeView;
    private StackPanel NativeActions;
    private TextBlock NativeGlyph;
    private TextBlock NativeName;
    private TextBlock NativeDetails;
    private NativeWebView NativeWeb;
    private NativePreview NativeHost;
    private Border MediaHost;
    private TextBox NativeText;
    private StackPanel NativeMessagePanel;
    private TextBlock NativeMessage;
    private TextBlock NativePath;
    private Border ChatHost;
    private TextBlock EmptyMessage;

    /// <summary>
    /// Guards InitializeComponent so that a second call neither rebuilds the tree nor subscribes
    /// every handler twice.
    /// </summary>
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;

        // Header: the tabs, the document pager and the close and help buttons.
        ChatTab = MakeTab("Chat");
        NativeTab = MakeTab("Native");
        ImagesTab = MakeTab("Images");
        TextTab = MakeTab("Text");
        TranslationTab = MakeTab("Translation");
        MakeImagesButton = MakeButton("Make images", MakeImages_Click);
        DocText = MakeLabel();
        var closeAndHelp = DockTo(MakeRow(MakeButton("Close", Close_Click), MakeButton("?", Help_Click)), Dock.Right);
        var pager = DockTo(MakeRow(MakeButton("‹", PrevDoc_Click), DocText, MakeButton("›", NextDoc_Click)), Dock.Right);
        var tabs = MakeRow(ChatTab, NativeTab, ImagesTab, TextTab, TranslationTab, MakeImagesButton);
        HeaderBar = DockTo(new Border { Padding = new Thickness(6), Child = MakeDock(closeAndHelp, pager, tabs) }, Dock.Top);

        // Images: find and redact, page and zoom tools, editing, exhibits.
        FindRedactBox = new TextBox { Width = 180 };
        FindRedactBox.KeyDown += FindRedactBox_KeyDown;
        FindTools = DockTo(new Border { Child = MakeRow(MakeButton("Find and redact", FindRedact_Click), FindRedactBox) }, Dock.Top);

        PageText = MakeLabel();
        ZoomBox = new TextBox { Width = 50 };
        ZoomBox.KeyDown += ZoomBox_KeyDown;
        ZoomBox.LostKeyboardFocus += ZoomBox_LostFocus;
        ZoomSlider = new Slider { Width = 120 };
        ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
        var pageTools = DockTo(MakeRow(
            MakeButton("‹", PrevPage_Click), PageText, MakeButton("›", NextPage_Click),
            MakeButton("−", ZoomOut_Click), ZoomBox, ZoomSlider, MakeButton("+", ZoomIn_Click),
            MakeButton("Fit width", Fit_Click), MakeButton("Fit page", FitPage_Click),
            MakeButton("Rotate", Rotate_Click), MakeButton("More", ImageMore_Click)), Dock.Top);

        RedactSwatch = new Border { Width = 12, Height = 12, Margin = new Thickness(0, 0, 4, 0) };
        RedactButtonText = new TextBlock { Text = "Redact" };
        RedactButton = MakeButton(MakeRow(RedactSwatch, RedactButtonText), RedactMode_Click);
        RedactTypeButton = MakeButton("Type", RedactType_Click);
        WholePageButton = MakeButton("Whole page", WholePage_Click);
        UndoBoxButton = MakeButton("Undo box", UndoBox_Click);
        ClearPageButton = MakeButton("Clear page", ClearPage_Click);
        ExhibitButtonText = new TextBlock { Text = "Exhibit" };
        ExhibitButton = MakeButton(ExhibitButtonText, ExhibitMode_Click);
        EditTools = DockTo(MakeRow(
            RedactButton, RedactTypeButton, WholePageButton, UndoBoxButton, ClearPageButton, ExhibitButton,
            MakeButton("Turn left", TurnLeft_Click), MakeButton("Turn right", TurnRight_Click)), Dock.Top);

        ExhibitStyleCombo = new ComboBox { Width = 120 };
        ExhibitStyleCombo.SelectionChanged += ExhibitStyle_Changed;
        ExhibitLabelBox = new TextBox { Width = 120 };
        ExhibitLabelBox.TextChanged += ExhibitLabel_Changed;
        ExhibitSizeText = MakeLabel();
        ExhibitColourPick = new ColourPicker();
        ExhibitFillPick = new ColourPicker();
        ExhibitSpotPick = new SpotPicker { Width = 48, Height = 60, ToolTip = "Where the stamp goes on the page" };
        ExhibitOutlinePick = new ColourPicker();
        ExhibitStampButton = MakeButton("Stamp", ExhibitStamp_Click);
        ExhibitHint = MakeLabel();
        ExhibitBar = DockTo(new Border
        {
            Child = MakeRow(
                ExhibitStyleCombo, ExhibitLabelBox,
                MakeButton("−", ExhibitSmaller_Click), ExhibitSizeText, MakeButton("+", ExhibitBigger_Click),
                ExhibitColourPick, ExhibitFillPick, ExhibitOutlinePick, ExhibitSpotPick,
                ExhibitStampButton, MakeButton("More", ExhibitMore_Click), ExhibitHint),
        }, Dock.Top);

        ThumbStrip = DockTo(new ListBox { Width = 120 }, Dock.Left);
        ThumbStrip.SelectionChanged += ThumbStrip_SelectionChanged;

        PageImage = new Image();
        ZoomLayer = new Canvas();
        RedactLayer = new Canvas { Background = Brushes.Transparent };
        RedactLayer.MouseLeftButtonDown += RedactLayer_MouseLeftButtonDown;
        RedactLayer.MouseMove += RedactLayer_MouseMove;
        RedactLayer.MouseLeftButtonUp += RedactLayer_MouseLeftButtonUp;
        ExhibitPreviewImage = new Image();
        ExhibitLayer = new Canvas();
        PageFrame = MakeGrid(PageImage, ZoomLayer, RedactLayer, ExhibitPreviewImage, ExhibitLayer);
        ImageScroll = new ScrollViewer
        {
            Content = PageFrame,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        ImageScroll.PreviewMouseLeftButtonDown += ImageScroll_PreviewMouseLeftButtonDown;
        ImageScroll.PreviewMouseMove += ImageScroll_PreviewMouseMove;
        ImageScroll.PreviewMouseLeftButtonUp += ImageScroll_PreviewMouseLeftButtonUp;
        ImageScroll.SizeChanged += ImageScroll_SizeChanged;
        ImageScroll.PreviewMouseWheel += ImageScroll_PreviewMouseWheel;
        ImageMessage = MakeNote();
        ImagesView = MakeDock(FindTools, pageTools, EditTools, ExhibitBar, ThumbStrip, MakeGrid(ImageScroll, ImageMessage));

        // Extracted text.
        TextFind = new TextBox { Width = 180 };
        TextFind.KeyDown += TextFind_KeyDown;
        TextFind.TextChanged += TextFind_TextChanged;
        TextHits = MakeLabel();
        TextSource = new ComboBox { Width = 160 };
        TextSource.SelectionChanged += TextSource_SelectionChanged;
        TextInfo = MakeLabel();
        TextPosition = DockTo(new TextBlock(), Dock.Bottom);
        TextBody = MakeReader();
        TextBody.SelectionChanged += TextBody_SelectionChanged;
        TextMessage = MakeNote();
        TextView = MakeDock(
            DockTo(MakeRow(TextFind, TextHits, MakeButton("More", TextMore_Click), TextSource, TextInfo), Dock.Top),
            TextPosition,
            MakeGrid(TextBody, TextMessage));

        // Translation, alone or beside the original.
        TranslationFind = new TextBox { Width = 180 };
        TranslationFind.KeyDown += TranslationFind_KeyDown;
        TranslationFind.TextChanged += TranslationFind_TextChanged;
        TranslationHits = MakeLabel();
        SideBySide = new CheckBox { Content = "Side by side", VerticalAlignment = VerticalAlignment.Center };
        SideBySide.Checked += SideBySide_Changed;
        SideBySide.Unchecked += SideBySide_Changed;
        TranslationInfo = MakeLabel();

        OriginalHeader = DockTo(new TextBlock(), Dock.Top);
        OriginalBody = MakeReader();
        OriginalBody.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OriginalBody_ScrollChanged));
        OriginalPane = MakeDock(OriginalHeader, OriginalBody);
        TranslationSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        TranslationHeader = DockTo(new TextBlock(), Dock.Top);
        TranslationBody = MakeReader();
        TranslationBody.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(TranslationBody_ScrollChanged));
        var translationPane = MakeDock(TranslationHeader, TranslationBody);

        OriginalColumn = new ColumnDefinition();
        var panes = new Grid();
        panes.ColumnDefinitions.Add(OriginalColumn);
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panes.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(TranslationSplitter, 1);
        Grid.SetColumn(translationPane, 2);
        panes.Children.Add(OriginalPane);
        panes.Children.Add(TranslationSplitter);
        panes.Children.Add(translationPane);
        TranslationMessage = MakeNote();
        TranslationView = MakeDock(
            DockTo(MakeRow(TranslationFind, TranslationHits, SideBySide, TranslationInfo), Dock.Top),
            MakeGrid(panes, TranslationMessage));

        // The native file.
        NativeActions = DockTo(MakeRow(MakeButton("Open", OpenNative_Click), MakeButton("Show in folder", ShowNative_Click)), Dock.Right);
        NativeGlyph = new TextBlock { FontSize = 20, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        NativeName = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        NativeDetails = MakeLabel();
        var nativeHeader = DockTo(MakeDock(NativeActions, MakeRow(NativeGlyph, NativeName, NativeDetails)), Dock.Top);
        NativeWeb = new NativeWebView();
        NativeHost = new NativePreview();
        MediaHost = new Border();
        NativeText = MakeReader();
        NativeMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        NativePath = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) };
        NativeMessagePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 480,
        };
        NativeMessagePanel.Children.Add(NativeMessage);
        NativeMessagePanel.Children.Add(NativePath);
        NativeView = MakeDock(nativeHeader, MakeGrid(NativeWeb, NativeHost, MediaHost, NativeText, NativeMessagePanel));

        ChatHost = new Border();
        EmptyMessage = MakeNote();

        Content = MakeDock(HeaderBar, MakeGrid(ImagesView, TextView, TranslationView, NativeView, ChatHost, EmptyMessage));
    }

    /// <summary>
    /// The shared GroupName makes the tabs exclusive, so checking one unchecks the rest. Every tab
    /// reports to Tab_Checked.
    /// </summary>
    private RadioButton MakeTab(string text)
    {
        var tab = new RadioButton { Content = text, GroupName = "ViewerTabs", Margin = new Thickness(0, 0, 4, 0) };
        tab.Checked += Tab_Checked;
        return tab;
    }

    /// <summary>
    /// Content is an object so a button can hold a panel, as the redact button does with its swatch
    /// and label.
    /// </summary>
    private static Button MakeButton(object content, RoutedEventHandler click)
    {
        var button = new Button { Content = content, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 2, 6, 2) };
        button.Click += click;
        return button;
    }

    private static TextBlock MakeLabel() =>
        new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };

    private static TextBlock MakeNote() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBox MakeReader() => new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    private static StackPanel MakeRow(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Children are docked in the order given, and the last one fills the remaining space. This is
    /// why each caller passes its content grid last, after the docked bars.
    /// </summary>
    private static DockPanel MakeDock(params UIElement[] children)
    {
        var dock = new DockPanel();
        foreach (var child in children)
            dock.Children.Add(child);
        return dock;
    }

    /// <summary>
    /// A grid without rows or columns puts every child in one cell, with later children drawn on
    /// top; the views stacked this way share the same space.
    /// </summary>
    private static Grid MakeGrid(params UIElement[] children)
    {
        var grid = new Grid();
        foreach (var child in children)
            grid.Children.Add(child);
        return grid;
    }

    /// <summary>
    /// The element is returned so the dock side can be set inline while the tree is being built.
    /// </summary>
    private static T DockTo<T>(T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }
}
