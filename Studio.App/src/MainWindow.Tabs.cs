using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fluent;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Relativity;
using Studio.Scripting;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    void FloatViewer(bool on)
    {
        // Asking for the state the viewer is already in does nothing, so the toggles can call this
        // freely.
        if (on == (_viewerWindow is not null)) return;
        if (!on)
        {
            // Closing the window goes through DockViewer from the Closed handler, so closing from
            // its own title bar re-docks the viewer the same way.
            _viewerWindow?.Close(); // DockViewer runs on Closed
            return;
        }
        // A WPF element has one parent; the viewer must leave ViewerHost before it can be the
        // floating window's Content.
        ViewerHost.Child = null; // the viewer leaves the layout…
        ViewerColumn.Width = new(0); ViewerColumn.MinWidth = 0; // …and the columns give up their room
        SplitterColumn.Width = new(0);
        _viewerWindow = new Window { Title = "Viewer · Begdocs", Content = Viewer,
            Width = Math.Max(820, _viewerWidth), Height = Math.Max(600, ActualHeight),
            Left = Left + ActualWidth - 40, Top = Top, Owner = this, ShowInTaskbar = false,
            Background = System.Windows.Media.Brushes.White, Icon = Icon };
        _viewerWindow.Closed += (_, _) => DockViewer();
        _viewerWindow.Show();
        (ViewerToggle.IsChecked, HomeViewerToggle.IsChecked, GridViewerToggle.IsChecked) = (true, true, true);
        FloatViewerToggle.IsChecked = true;
        if (_reviewAttached) ApplyReviewList();
        UpdateViewer();
        StatusText.Text = "The viewer is in its own window; drag it to another screen. Close it, or untick Float Viewer, to put it back.";
    }

    void DockViewer()
    {
        // The field is cleared first so FloatViewer sees the viewer as docked even while the
        // window is still closing.
        var window = _viewerWindow; _viewerWindow = null;
        // Detaching Content releases the viewer from the closing window so ViewerHost can take it
        // as its child.
        if (window is not null) window.Content = null; // frees the viewer for the layout
        if (ViewerHost.Child is null) ViewerHost.Child = Viewer;
        FloatViewerToggle.IsChecked = false;
        SetViewer(ViewerToggle.IsChecked == true);
    }

    /// <summary>Puts every arrangement away — the panes, the columns and the floating viewer.</summary>
    void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        // The viewer docks first, so SetViewer below lays out a docked viewer.
        FloatViewer(false);
        _viewerWidth = 0; _panelWidth = 270;
        SetPanels(FieldsToggle.IsChecked == true, FamilyToggle.IsChecked == true);
        SetViewer(ViewerToggle.IsChecked == true);
        foreach (var column in DocGrid.Columns)
        {
            var i = IndexOf(column);
            if (i >= 0) column.Width = new(_columns[i].Width);
        }
        // DisplayIndex values are renumbered in collection order; the list copy keeps the loop
        // stable while each assignment shifts other columns.
        var k = 0; foreach (var column in DocGrid.Columns.ToList()) column.DisplayIndex = k++;
        KeepDocIdInFront();
        StatusText.Text = "Layout reset";
    }

    // Dragging a column keeps the Doc ID in front of it; the pass settles after the drag
    void DocGrid_ColumnReordered(object sender, DataGridColumnEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(KeepDocIdInFront),
            System.Windows.Threading.DispatcherPriority.Background);
    void KeepDocIdInFront()
    {
        var fixedColumns = DocGrid.Columns.Count(c => IndexOf(c) < 0);
        // A column the grid owns outside _columns (IndexOf is negative) counts as fixed and stays
        // ahead of the Doc ID; with, say, two such columns, the Doc ID goes to display index 2 and
        // three columns freeze.
        var docId = DocGrid.Columns.FirstOrDefault(c => IndexOf(c) is var i && i >= 0
            && _columns[i].Info.Column.BuiltIn == BuiltInColumn.DocId);
        // With no Doc ID column only the fixed columns freeze, so a hidden Doc ID leaves no gap in
        // the frozen band.
        if (docId is null) { DocGrid.FrozenColumnCount = fixedColumns; return; }
        // Setting DisplayIndex raises ColumnReordered again; the guard keeps that second pass from
        // moving anything.
        if (docId.DisplayIndex != fixedColumns) docId.DisplayIndex = fixedColumns;
        DocGrid.FrozenColumnCount = fixedColumns + 1;
    }

    /// <summary>Opens the selected document in its own window — for a second monitor; the document
    /// grid stays where it is.</summary>
    void OpenReviewWindow(RowView row)
    {
        if (_project?.Documents.Find(row.Row.DocId) is not { } doc) return;
        var panel = new ViewerPanel
        {
            Redactions = _project.Redactions, NativeRedactions = _project.NativeRedactions,
            MediaRedactions = _project.MediaRedactions, LongTextFields = Viewer.LongTextFields,
            Chat = _project.Chat,
        };
        HookLayers(panel);
        var window = new Window { Title = doc.DocId + " · Begdocs", Content = panel,
            Width = 760, Height = Math.Max(600, ActualHeight - 80), Owner = this,
            ShowInTaskbar = false, Background = System.Windows.Media.Brushes.White, Icon = Icon,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // the viewer's own paging works this window's document
        panel.DocumentStepRequested += (_, step) =>
        {
            if (_rows is null || panel.CurrentDocument is not { } from) return;
            // Paging follows the grid's current sort and filter from this window's own document,
            // not the grid's selection; stepping past either end does nothing.
            var i = _rows.IndexOfRow(from.RowId) + step;
            if (i < 0 || i >= _rows.Count) return;
            if (_project?.Documents.Find(((RowView)_rows[i]).Row.DocId) is not { } next) return;
            panel.ShowDocument(next);
            window.Title = next.DocId + " · Begdocs";
        };
        panel.CloseRequested += (_, _) => window.Close();
        // A closed window removes itself from the list, so CloseReviewWindows iterates over a
        // copy.
        window.Closed += (_, _) => _reviewWindows.Remove(window);
        _reviewWindows.Add(window);
        window.Show();
        // The document is shown after Show, once the panel is in a live window.
        panel.ShowDocument(doc);
    }

    void CloseReviewWindows()
    {
        foreach (var window in _reviewWindows.ToList()) window.Close();
        _reviewWindows.Clear();
    }

    void OpenLayoutBuilder(CodingLayout layout)
    {
        if (_project is null) return;
        // Only one builder exists at a time; an open one is removed without asking.
        if (_builder is not null) CloseLayoutBuilder(false);
        var row = (DocGrid.SelectedItem as RowView)?.Row
            ?? (_rows is { Count: > 0 } rows && rows[0] is RowView first ? first.Row : null);
        var editor = new CodingLayoutEditor(_project, layout, row?.RowId, row?.DocId);
        editor.CloseRequested += (_, _) => CloseLayoutBuilder(false);
        editor.Saved += (_, saved) =>
        {
            _coding?.Reload();
            UpdateUndo();
            StatusText.Text = "Saved the coding layout \"" + saved.Name + "\"";
            if (_page == "Layouts") ShowPage("Layouts", true);
        };
        // Adding a field from the builder rebinds the grid columns just as other field changes do.
        editor.FieldAdded += async (_, _) => await AfterFieldsChanged();
        _builder = editor;
        Panel.SetZIndex(_builder, 50); // over the viewer and the coding panel
        ((Panel)AllPagesOverlay.Parent).Children.Add(_builder);
        // the viewer's native content would paint over the builder
        Viewer.NativeCovered = true;
        Dispatcher.BeginInvoke(() => editor.Focus());
    }

    void CloseLayoutBuilder(bool ask)
    {
        if (_builder is null) return;
        // Asking passes to the editor, which raises CloseRequested and returns here with ask false
        // once it agrees to close.
        if (ask) { _builder.RequestClose(true); return; }
        ((Panel)_builder.Parent).Children.Remove(_builder);
        _builder = null;
        var tab = (ActiveTab?.Tag as TabInfo)?.PageKey;
        // The native view stays covered unless the Documents page or a Review tab is showing it.
        Viewer.NativeCovered = _page != Docs && tab != "Review";
    }

    void DuplicateLayout(CodingLayout layout)
    {
        if (_project is null) return;
        try
        {
            var copy = _project.CodingLayouts.Duplicate(layout.Id);
            StatusText.Text = "Made \"" + copy.Name + "\"";
            if (_page == "Layouts") ShowPage("Layouts", true);
            OpenLayoutBuilder(copy);
        }
        catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { ShowError("The coding layout wasn't copied.", ex); }
    }

    // A calculated field keeps itself up to date as the review changes it: a background
    // pass over the edited documents, in its own connection.
    void WatchLiveFields(Project project)
        => project.Edits.Changed += (rows, fields) =>
        {
            // The handler stays on a project after another is opened; edits from the old one are
            // ignored here.
            if (!ReferenceEquals(project, _project)) return;
            var formulas = LiveFormulas.Load(project);
            if (formulas.Count == 0) return;
            // edits only to the calculated fields themselves are a pass's own results
            if (fields.All(f => formulas.Any(x => string.Equals(x.Field, f,
                    StringComparison.OrdinalIgnoreCase)))) return;
            QueueLiveFields(rows);
        };

    /// <summary>Updates whatever was edited, shortly after the edits settle — one pass per
    /// project, restarted by each further edit. A null set means everything.</summary>
    void QueueLiveFields(IReadOnlyCollection<long>? rows)
    {
        if (_project is null || LiveFormulas.Load(_project).Count == 0) return;
        // A null set wins over any rows gathered so far, since everything covers them.
        if (rows is null) _liveAll = true;
        else _liveRows.UnionWith(rows);
        _liveTimer ??= new(TimeSpan.FromMilliseconds(400), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => RunLiveFields(), Dispatcher);
        // Restarting the timer on each call debounces: the pass runs only once 400 ms pass with no
        // further edits.
        _liveTimer.Stop(); _liveTimer.Start();
    }

    async void RunLiveFields()
    {
        _liveTimer?.Stop();
        // While a pass runs, the rows gathered so far stay queued; the timer retries every 400 ms
        // until the running pass ends and clears _liveBusy.
        if (_liveBusy) { _liveTimer?.Start(); return; } // again when this one ends
        if (_project is not { } project || (!_liveAll && _liveRows.Count == 0)) return;
        // The pending set is taken and cleared before the await, so edits made during the pass
        // gather for the next one instead of being lost.
        var rows = _liveAll ? null : _liveRows.ToList();
        _liveAll = false; _liveRows.Clear();
        _liveBusy = true;
        try
        {
            var path = project.FilePath;
            var work = await Task.Run(() =>
            {
                // The computation opens its own connection from the file path, so the background
                // thread never shares the UI's project.
                using var pool = Project.Open(path);
                return Studio.Scripting.LiveFormulas.Compute(pool, rows);
            });
            // The user may have switched projects while the pass ran; results for the old file are
            // dropped rather than applied to the new one.
            if (!ReferenceEquals(project, _project) || (work.Cells.Count == 0 && work.NewFields.Count == 0)) return;
            Studio.Scripting.LiveFormulas.Apply(project, work);
            // A pass that created a field needs the grid rebuilt before AfterEdit refreshes the
            // rows.
            if (work.NewFields.Count > 0) await AfterFieldsChanged(); // a new column, and a rebind
            await AfterEdit(StatusText.Text);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException)
        { StatusText.Text = "The calculated fields couldn't be updated: " + ex.Message; }
        finally { _liveBusy = false; }
    }

    /// <summary>
    /// The page list is built once and cached; the hidden filter and titles are fixed at the first
    /// read.
    /// </summary>
    List<NavPage> AllNavPages => _pages ??= [.. MakePages()
        .Concat(RailPages())
        .Where(p => !PageHidden(p.Key))
        .Select(p => p with { Title = OurTitle(p) })];
    NavPage? PageByKey(string key) => AllNavPages.FirstOrDefault(p => p.Key == key);

    // The tabs beside the document list / viewer — Documents, then one per open page;
    // the active one shows its page in whichever pane it sits
    TabItem? ActiveTab => DocTabs.SelectedItem as TabItem;
    FrameworkElement? ActivePage => ActiveTab is { } tab && tab != DocumentsTab ? tab.Content as FrameworkElement : null;

    void ShowNavForProject()
    {
        HookShell();
        PerfMarks.Mark("nav: shell");
        ResetRail();
        // A new project is a new workspace: the page tabs it had opened do not follow it in
        CloseAllPageTabs();
        // Clearing _page makes ShowPage treat Docs as a change, not a repeat of the current page.
        _page = "";
        ShowPage(Docs, true); // the first page
        PerfMarks.Mark("nav: documents page");
        if (!AppSettings.Current.ShowExplorer) BuildExplorer();
        ApplyPanes();
        PerfMarks.Mark("nav: explorer + panes");
        ApplyFeatureSwitches();
        PerfMarks.Mark("nav: panes + switches");
        StartJobsStrip(); // the bottom strip of running jobs
        PerfMarks.Mark("nav: jobs strip");
        QueueRailCounts();
    }

    void ClearNav()
    {
        ExitReview();
        CloseAllPageTabs();
        ResetRail();
        if (_railPane is not null) _railPane.Visibility = Visibility.Collapsed;
        AllPagesOverlay.Visibility = Visibility.Collapsed;
        // Selecting Documents first keeps the tab control from showing content from a page that no
        // longer exists.
        DocTabs.SelectedItem = DocumentsTab; // nothing left to show against a cleared page
        _page = Docs;
        _itemTitle = null;
        _jobsTimer?.Stop(); // the next database's own polling restarts it
        JobsStrip.Visibility = Visibility.Collapsed;
        // the explorer and the properties pane empty out
        ExplorerTree.Items.Clear();
        PropertiesHost.Content = null;
        Viewer.NativeCovered = false;
    }

    // Wires the controls once
    void HookShell()
    {
        if (_shellHooked) return;
        _shellHooked = true;
        BuildDocumentsChrome();
        SetUpFrame();
        SetUpRail();
        DocGrid.PreviewMouseLeftButtonUp += DocGrid_DocIdClick;
        DocumentsTab.Header = TabHeader("All documents", "\uE8A5", null);
        DocumentsTab.Tag = new TabInfo { PageKey = Docs };
        HookTabHeader((FrameworkElement)DocumentsTab.Header, DocumentsTab);
        AutomationProperties.SetName(DocumentsTab, "All documents");
        // SelectionChanged bubbles up from lists inside the tab pages; only the tab control's own
        // change counts.
        DocTabs.SelectionChanged += (_, e) => { if (e.OriginalSource == DocTabs) OnTabChanged(); };

        PreviewKeyDown += (_, e) =>
        {
            if (_project is null) return;
            // Escape closes the all-pages overlay
            if (e.Key == Key.Escape && AllPagesOverlay.Visibility == Visibility.Visible)
            { HideAllPages(); e.Handled = true; return; }
            // Ctrl+/ (either slash key) goes to a document
            var goTo = Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Divide or Key.OemQuestion;
            if (goTo)
            { GoToBox.Focus(); GoToBox.SelectAll(); e.Handled = true; return; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.W)
            {
                // Ctrl+W closes the active page tab; Documents stays
                if (DocTabs.SelectedItem is TabItem tab && tab != DocumentsTab) { CloseTab(tab); e.Handled = true; }
                return;
            }
        };

        // Go to document: the list fills as you type
        GoToBox.TextChanged += (_, _) => FillGoTo();
        GoToBox.GotKeyboardFocus += (_, _) => FillGoTo();
        // Keyboard focus leaving the box or the list closes the popup — after the
        // transfer, since switching between them keeps it open
        GoToBox.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        { if (!GoToList.IsKeyboardFocusWithin) GoToPopup.IsOpen = false; },
            System.Windows.Threading.DispatcherPriority.Background);
        GoToBox.PreviewKeyDown += GoToBox_PreviewKeyDown;
        GoToList.MouseUp += (_, _) => OpenGoToPick();
        GoToList.KeyDown += (_, e) =>
        { if (e.Key == Key.Return) OpenGoToPick(); else if (e.Key == Key.Escape) GoToPopup.IsOpen = false; };
    }

    /// <summary>A tab's header: an icon of its page, its name, and a close control.
    /// <paramref name="closable"/> wires the close control (only page tabs close).</summary>
    StackPanel TabHeader(string title, string glyph, TabItem? closable)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = Ui.Res<System.Windows.Media.FontFamily>("IconFont"),
            FontSize = 12, Foreground = Ui.Brush("Brand"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 1, 7, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = title, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (closable is not null)
        {
            var close = new System.Windows.Controls.Button
            {
                Style = Ui.Res<Style>("IconButton"), Content = "\uE711",
                Width = 20, Height = 20, FontSize = 8, Margin = new(6, 0, 0, 0),
                ToolTip = "Close (Ctrl+W)",
            };
            AutomationProperties.SetName(close, "Close " + title);
            close.Click += (_, _) => CloseTab(closable);
            stack.Children.Add(close);
        }
        else stack.Margin = new(0, 0, 8, 0); // no × to carry the gap
        if (closable is not null) HookTabHeader(stack, closable);
        // Middle-click closes page tabs only; Documents passes null and ignores it.
        stack.MouseDown += (_, e) =>
        { if (e.ChangedButton == MouseButton.Middle && closable is not null) { CloseTab(closable); e.Handled = true; } };
        return stack;
    }

    static string PageGlyph(string key) => key switch
    {
        "ProductionSets" => "\uE749", // printer
        "ImagingSets" => "\uE91B", // scan
        "OcrSets" => "\uE8D2", // type
        "SearchTermReports" => "\uE9D9", // chart
        "BatchSets" => "\uE8FD", // grid
        "RedactionSets" => "\uE7C9", // block
        "HighlightSets" => "\uE7E6", // highlighter
        "SavedSearches" => "\uE71C", // search
        "ProcessingSets" => "\uE9F5", // settings guide
        "Review" => "\uE8A1", // code/review
        "ProjectSettings" => "\uE713", // settings
        "Fields" => "\uE8EC", // field
        "Layouts" => "\uE70F", // preview
        "Views" => "\uE8FD", // grid
        "Exhibits" => "\uE723", // attach
        "PrivilegeLog" => "\uE72E", // lock
        "TrialBinders" => "\uE8F1", // reader
        "ShortMessages" => "\uE8BD", // message
        "ReceivedProductions" => "\uE896", // inbox
        _ => "\uE7C3",
    };

    TabItem NewTab(TabInfo info, string title, FrameworkElement content)
    {
        var tab = new TabItem { Tag = info, Content = content };
        tab.Header = TabHeader(title, PageGlyph(info.PageKey), tab);
        // the title's own TextBlock, for Rename
        info.Label = ((StackPanel)tab.Header).Children.OfType<TextBlock>()
            .ElementAt(1); // [icon, title, ×] — the title
        AutomationProperties.SetName(tab, title);
        DocTabs.Items.Add(tab);
        return tab;
    }

    void SetTabTitle(TabItem tab, string title)
    {
        if (tab.Tag is not TabInfo info || info.Label is null) return;
        info.Title = title; info.Label.Text = title;
        AutomationProperties.SetName(tab, title);
    }

    /// <summary>Every page tab, parked or not, in tab order (see <see cref="_sideTabs"/>).</summary>
    IEnumerable<TabItem> PageTabs =>
        DocTabs.Items.OfType<TabItem>().Concat(_sideTabs?.Items.OfType<TabItem>() ?? [])
            .Where(t => t != DocumentsTab);
}
