/*
 * Builds the main window's panel tiles and footer links with their hover and focus animations, and
 * opens the tool windows: analytics, auto-redact, the pages view and the event log. It also fills
 * the side browser pane with folders or choice-field values. Most paths first check `_project` and
 * do nothing without a workspace. `StartAnalytics` is handed to the analytics dialog as a callback
 * and keeps a single unfinished run in `_analyticsJob`. The browser pane builds only while
 * `BrowserPanel` is visible, so `SetBrowser` sets visibility before calling `BuildBrowser`.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fluent;
using Microsoft.Data.Sqlite;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Search.Analytics;
using Button = System.Windows.Controls.Button;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    // The tiles' lift and outline ease out, shared by every tile (frozen, so it can be).
    private static readonly IEasingFunction Ease = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    // One of the panel's tiles. The icon sits on the window's own wash (226,239,239) rather than
    // on pure white. The keycap is pinned to the corner and only shown on hover or focus, so it
    // takes no room from the words on a narrow window.
    private static Button PanelTile(string glyph, string label, string tip, string keys, System.Action run)
    {
        Brush iconBack = new SolidColorBrush(Color.FromRgb(226, 239, 239));   // the window, not white
        Border icon = new()
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = iconBack,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            { Text = glyph, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 16, Foreground = Ui.Brush("Brand"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // The label stays on one line with an ellipsis, while the tip may wrap until it reaches 30
        // px and then trims. Trailing periods are cut from the tip, so "Opens the log." shows as
        // "Opens the log".
        var words = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = label, FontWeight = FontWeights.SemiBold, FontSize = 12.5,
            Foreground = Ui.Brush("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        words.Children.Add(new TextBlock
        {
            Text = tip.TrimEnd('.'), FontSize = 11, Foreground = Ui.Muted,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 30, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 1, 0, 0),
        });
        var stripe = new DockPanel();
        stripe.Children.Add(icon);
        stripe.Children.Add(words);
        // A DockPanel fills its remaining space with its last child by default, so the icon takes
        // the left edge and the words get the rest of the width.
        DockPanel.SetDock(icon, Dock.Left);
        // The keycap overlays rather than docking, so it never takes words out of a narrow window.
        var tileBody = new Grid();
        tileBody.Children.Add(stripe);
        Border cap = null;
        if (keys.Length > 0)
        {
            // The chord is shortened to fit the corner: "Ctrl+Shift+E" becomes "⇧E" and "Ctrl+F"
            // becomes "^F". The Shift form must be replaced first, or "Ctrl+" would match inside
            // it and leave "^Shift+E".
            cap = Keycap(keys.Replace("Ctrl+Shift+", "⇧").Replace("Ctrl+", "^"), false);
            cap.HorizontalAlignment = HorizontalAlignment.Right;
            cap.VerticalAlignment = VerticalAlignment.Top;
            cap.Opacity = 0; cap.IsHitTestVisible = false;   // shown on hover (see the handlers), not read
            tileBody.Children.Add(cap);
        }
        Brush back = new SolidColorBrush(Colors.White);
        // The outline keeps the brand's RGB at alpha 0, and the handlers animate only the alpha (0
        // to 224). The fade therefore never passes through another colour.
        Brush edge = new SolidColorBrush(Color.FromArgb(0, 15, 82, 87));   // brand at rest, set by the handlers
        // This transform belongs to this tile alone, so animating its Y moves no other tile.
        var lift = new TranslateTransform();
        Border border = new()
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 8, 9, 8), Margin = new Thickness(3),
            Background = back, BorderBrush = edge, BorderThickness = new Thickness(1), Child = tileBody,
            RenderTransform = lift, Height = 62,
        };
        // Focus is shown by the same outline the hover gives.
        var button = Ui.Plain(border, run, keys.Length > 0 ? label + " (" + keys + ")" : label);
        // Clearing the default dashed focus rectangle leaves the animated outline as the only
        // focus cue.
        button.FocusVisualStyle = null;
        AutomationProperties.SetName(button, label);
        // Hover lifts the tile, draws the brand outline and shows the chord.
        button.MouseEnter += (_, _) =>
        {
            // Entering lifts the tile 2 px over 180 ms, and leaving settles it back over 240 ms.
            // Each BeginAnimation replaces any animation still running on the property, so quick
            // in-and-out moves never stack.
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-2, TimeSpan.FromMilliseconds(180)) { EasingFunction = Ease });
            edge.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(Color.FromArgb(224, 15, 82, 87), TimeSpan.FromMilliseconds(180)));
            if (cap != null) cap.Opacity = 1;
        };
        button.MouseLeave += (_, _) =>
        {
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(240)) { EasingFunction = Ease });
            edge.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(Color.FromArgb(0, 15, 82, 87), TimeSpan.FromMilliseconds(240)));
            if (cap != null) cap.Opacity = 0;
        };
        // Keyboard focus draws the outline and the keycap but does not lift the tile, because only
        // the mouse handlers touch the transform.
        button.GotKeyboardFocus += (_, _) =>
        {
            edge.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(Color.FromArgb(224, 15, 82, 87), TimeSpan.FromMilliseconds(100)));
            if (cap != null) cap.Opacity = 1;
        };
        button.LostKeyboardFocus += (_, _) =>
        {
            // If focus moved to an element still inside the button, IsKeyboardFocusWithin is true
            // and the outline is kept. Otherwise it fades out over 160 ms.
            edge.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(button.IsKeyboardFocusWithin ? Color.FromArgb(224, 15, 82, 87) : Color.FromArgb(0, 15, 82, 87), TimeSpan.FromMilliseconds(160)));
            if (cap != null) cap.Opacity = 0;
        };
        return button;
    }

    // A panel's command: quiet brand text with its glyph, red when it is the destructive one,
    // with a soft background drawn on hover.
    private static Button PanelFooterLink(string glyph, string text, string tip, bool enabled, bool danger, System.Action run)
    {
        // A disabled link is muted even when it is the destructive one, because the enabled check
        // comes first.
        Brush accent = !enabled ? Ui.Muted : danger ? Ui.Brush("Danger") : Ui.Brush("Brand");
        // Halving the opacity dims the glyph and the text together, on top of the muted colour.
        var inside = new StackPanel { Orientation = Orientation.Horizontal, Opacity = enabled ? 1 : 0.5 };
        inside.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 12,
            Foreground = accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 6, 0),
        });
        inside.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Each link gets its own brush, so animating one link's hover changes no other link.
        var back = new SolidColorBrush(Colors.Transparent);
        var link = Ui.Plain(new Border
        {
            Child = inside, Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(6), Background = back,
        }, run, tip);
        link.IsEnabled = enabled;
        link.Margin = new Thickness(0, 0, 4, 0);
        // Hovering the destructive link gives a pale red wash; the others get the same wash the
        // tile icons sit on.
        link.MouseEnter += (_, _) => back.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(danger ? Color.FromRgb(253, 236, 234) : Color.FromRgb(226, 239, 239), TimeSpan.FromMilliseconds(120)));
        link.MouseLeave += (_, _) => back.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Color.FromArgb(0, 255, 255, 255), TimeSpan.FromMilliseconds(150)));
        return link;
    }

    /// <summary>
    /// Both analytics commands share one path that differs only by kind.
    /// </summary>
    private void EmailThreads_Click(object sender, RoutedEventArgs e) => OpenAnalytics(AnalyticsKind.Threads);

    private void NearDupes_Click(object sender, RoutedEventArgs e) => OpenAnalytics(AnalyticsKind.NearDupes);

    /// <summary>
    /// Builds the scope list and the follow-up actions, then shows the dialog modally. Any
    /// follow-up the user picked runs only after the dialog has closed.
    /// </summary>
    private void OpenAnalytics(AnalyticsKind kind)
    {
        if (_project is null) { return; }
        // Scope as row ids; the whole workspace is passed as null.
        var scopes = ScopeRows()
            .Select(s => (s.Label, Rows: s.Kind == DocScope.All ? null : s.RowIds))
            .ToList();
        // The threshold comes from the workspace meta and is parsed invariantly, so "0.85" reads
        // the same in any locale. A missing or unreadable value falls back to 0.90.
        double bar = double.TryParse(_project.GetMeta(BarKey), NumberStyles.Float, CultureInfo.InvariantCulture, out double saved) ? saved : 0.90;
        // A running job is handed to the dialog only when it is unfinished and of the same kind. A
        // threads run in progress is not shown in the near-duplicates dialog.
        var running = _analyticsJob is { Finished: false } j && j.Kind == kind ? j : null;
        // The follow-up actions offered for each tool.
        var guides = kind == AnalyticsKind.Threads
            ? new List<(string, string, System.Action)> { ("Show inclusive emails", "Show only the inclusive emails, with their attachments.", () => { _ = ShowOnly(AnalyticsFields.ThreadNames(_project)?.Inclusive, true, true); }), ("Group the list by thread", "Sort the list so each conversation sits together, under a band per thread.", () => { _ = GroupByField(AnalyticsFields.ThreadNames(_project)?.ThreadId); }) }
            : new List<(string, string, System.Action)> { ("Show grouped documents", "Show only documents that have a near-duplicate.", () => { _ = ShowOnly(AnalyticsFields.NearDupeNames(_project)?.Group, null, false); }), ("Group the list by group", "Sort the list so each group sits together, pivot first.", () => { _ = GroupByField(AnalyticsFields.NearDupeNames(_project)?.Group); }) };
        var window = new AnalyticsWindow(kind, scopes, bar, running, StartAnalytics, guides)
        { Owner = this };
        // The viewer paints as a native child window, so it is covered while the dialog is open.
        Viewer.NativeCovered = true;
        // The finally clears the covered flag even if the dialog throws, so the viewer is never
        // left hidden.
        try
        { window.ShowDialog(); }
        finally
        { Viewer.NativeCovered = false; }
        // `Then` runs after the modal loop has ended and the viewer is uncovered, so a follow-up
        // such as filtering acts on the live window.
        window.Then?.Invoke();
    }

    /// <summary>
    /// The dialog calls this to start a run. It returns null when no run starts: no workspace, a
    /// run already going, or the fields couldn't be added.
    /// </summary>
    private AnalyticsJob StartAnalytics(AnalyticsKind kind, IReadOnlyCollection<long> rows, string scopeText, double bar)
    {
        if (_project is null) { return null; }
        // Only one analytics run is allowed at a time, whatever its kind.
        if (_analyticsJob is { Finished: false } current)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Already running", current.Name + " is still running. Wait for it to finish, or stop it, first.", "OK");
            return null;
        }
        string path = _project.FilePath;
        // Only near-duplicate runs save the threshold, and `OpenAnalytics` reads it back as the
        // next default.
        if (kind == AnalyticsKind.NearDupes) { _project.SetMeta(BarKey, bar.ToString(CultureInfo.InvariantCulture)); }
        // Ensure only the fields this run needs.
        try
        {
            if (kind == AnalyticsKind.Threads) { AnalyticsFields.EnsureThread(_project); }
            else { AnalyticsFields.EnsureNearDupe(_project); }
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or SqliteException)
        {
            // A field error stops the run before it starts, so no job is created for a workspace
            // missing its fields.
            IdDialog.Show(this, IdDialogKind.Problem, "Couldn't add the fields", "The fields for this couldn't be added to the workspace. " + e.Message, "OK");
            return null;
        }
        // The job is made (and kept as _analyticsJob) by BeginJob inside the run; the run opens its
        // own connection to the file, so the UI's project is never shared across threads.
        _ = RunAnalyticsJobAsync(kind, path, rows, bar, scopeText, null);
        // An async method runs synchronously up to its first incomplete await. The value read here
        // is therefore the new job only if the run has stored it by that point.
        return _analyticsJob;
    }

    private async Task ShowOnly(string field, object value, bool families)
    {
        // Does nothing without a workspace or when the analytics field name wasn't found.
        if (_project is null || field is null) { return; }
        // The current filter is remembered before `_filter` is overwritten.
        RememberFilter();
        // A null value means "any value": near-duplicate grouping passes null to keep every
        // document that has a group. Threads passes true to keep only inclusive emails.
        _filter = value is null
            ? new FilterCondition(GridColumn.Field(field), FilterOp.IsNotBlank, null)
            : new FilterCondition(GridColumn.Field(field), FilterOp.Equals, ValueCodec.Text(value));
        _includeFamilies = families;
        // The status line changes only when `Resort` reports success, with the count formatted as,
        // for example, "1,234 documents shown".
        if (await Resort(_sort, "Filtering…", true)) { StatusText.Text = $"{_rows.Count:N0} documents shown"; }
    }

    private async Task GroupByField(string field)
    {
        if (_project is null || field is null) { return; }
        // The same as grouping by one column's values from the grid.
        var target = ColumnInfos.FirstOrDefault(c => c.Field?.Name == field);
        // If no grid column carries the field, nothing happens.
        if (target is not null) { await GroupBy(target, false); }
    }

    private void OpenAutoRedact()
    {
        // The lambdas below capture this local, not `_project`, so they keep the workspace that
        // was open when the window was built.
        Project project = _project; if (project is null) { return; }
        var scopes = new List<AutoRedactWindow.Scope>();
        foreach (var s in ScopeRows())
        {
            IReadOnlyCollection<long> rows = s.RowIds;
            scopes.Add(new(s.Label, () => s.Kind == DocScope.All ? null : rows));   // null everywhere is no narrowing
        }
        foreach (SavedSearch search in project.SavedSearches.All())
        {
            // The saved filter is resolved when the window asks, so the scope is the search as it reads now.
            scopes.Add(new(SavedSearchPrefix + search.Name, () => project.SavedSearches.Run(search)));
        }
        // Folder scopes are listed by full path, alphabetically and ignoring case, so subfolders
        // follow their parent.
        foreach ((long id, string path) in project.Folders.All().Select(f => (f.Id, Path: project.Folders.PathOf(f.Id))).OrderBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase))
        {
            // Each folder scope is resolved only when the window asks, as the folder's rows in
            // load order.
            scopes.Add(new("Folder: " + path, () => project.Grid.RowIds(GridSort.LoadOrder, project.Folders.Filter(id))));
        }
        var window = new AutoRedactWindow(project, scopes, RedactionLayerNames()) { Owner = this };
        // A cancelled dialog or one without a result changes nothing.
        if (window.ShowDialog() != true || window.Result is not { } result) { return; }
        UpdateViewer();
        UpdateUndo();
        // Zero boxes and zero text values means everything asked for was already covered.
        // Otherwise the counts are pluralised, for example "Redacted 1 place on 3 documents."
        StatusText.Text = result.Boxes is 0 && result.TextValues is 0
            ? "Nothing new was redacted: those places already had boxes."
            : $"Redacted {result.Boxes.ToString("N0", CultureInfo.CurrentCulture)} place{(result.Boxes == 1 ? "" : "s")} on {result.Documents.ToString("N0", CultureInfo.CurrentCulture)} document{(result.Documents == 1 ? "" : "s")}. " +
              "Change History can undo it. Productions burn the boxes in and black out the same words in the text.";
    }

    private void PagesView_Click(object sender, RoutedEventArgs e)
    {
        // The pages view needs both a workspace and a loaded row list.
        if (_project is null || _rows is null) { StatusText.Text = "Open a workspace first"; return; }
        if (_rows.Count == 0) { StatusText.Text = "No documents are shown"; return; }
        // The rows the grid is showing right now, sorted and filtered as they are.
        var ids = _rows.Ids;
        // The pages window is modeless. Picking a page moves the grid there and brings this window
        // forward again.
        new PagesWindow(_project, ids, rowId =>
        {
            GoToRow(rowId);     // the grid scrolls to it
            Activate();         // take the focus back from the pages window
        }) { Owner = this }.Show();
    }

    private void EventLog_Click(object sender, RoutedEventArgs e)
    {
        // Only one log window exists at a time: a loaded one is brought forward instead of opening
        // another.
        if (_eventLog is { IsLoaded: true })
        {
            _eventLog.Activate();
            return;
        }
        _eventLog = new EventLogWindow(docId =>
        {
            // A document the log names is shown in the grid if it is in this workspace.
            Document document = _project?.Documents.Find(docId);
            if (document is not null)
            {
                GoToRow(document.RowId);
            }
        }) { Owner = this };
        // Clearing the field on close lets the next click build a fresh window.
        _eventLog.Closed += (_, _) => _eventLog = null;
        _eventLog.Show();
    }

    // After a problem the log opens by itself, once, unless the setting is off or another of this
    // window's dialogs is showing.
    private void OpenLogIfNeeded()
    {
        if (AppEventLog.Unseen == 0 || !AppSettings.Current.OpenEventLogAfterProblems) { return; }
        // Any visible owned window other than the log holds the automatic opening back.
        if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible && w is not EventLogWindow)) { return; }
        // Opening waits until the application is idle, and `Unseen` is checked again there because
        // the problems may have been seen in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (AppEventLog.Unseen == 0) { return; }
            AppEventLog.MarkSeen();
            EventLog_Click(this, new RoutedEventArgs());
        }), DispatcherPriority.ApplicationIdle);
    }

    private void BrowserToggle_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click is raised IsChecked already holds the state the press changes to.
        if (_project is not null) { SetExplorerPane(BrowserToggle.IsChecked == true, true); }
    }

    private void SetBrowser(bool show)
    {
        // The pane shows only with a workspace open on the Docs page, but the preference is saved
        // either way. This lets the pane reappear later when those conditions hold.
        BrowserPanel.Visibility = show && _project is not null && _page == Docs ? Visibility.Visible : Visibility.Collapsed;
        // Setting IsChecked from code raises Checked, not Click, so this sync doesn't re-enter
        // `BrowserToggle_Click`.
        if (BrowserToggle.IsChecked != show) { BrowserToggle.IsChecked = show; }  // see BrowserToggle_Click
        AppSettings.Current.ShowBrowser = show; AppSettings.Current.Save();
        // `BuildBrowser` returns early while the panel is collapsed, so it must come after the
        // visibility change above.
        if (show) { BuildBrowser(); }
    }

    private void ShowBrowserForProject()
    {
        // With no mode chosen, the browser defaults to the first mode, folders.
        if (BrowserMode.SelectedIndex < 0) { BrowserMode.SelectedIndex = 0; }
        BrowserPanel.Visibility = Visibility.Collapsed;
    }

    // ---- the file tree ------------------------------------------

    private void ClearBrowser() { BrowserTree.Items.Clear(); BrowserPanel.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// The IsLoaded guard skips selection changes raised while the window is still being
    /// initialised.
    /// </summary>
    private void BrowserMode_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) { BuildBrowser(); } }

    private void BuildBrowser()
    {
        if (_project is null || BrowserPanel.Visibility != Visibility.Visible) { return; }
        // `_browserChanging` stays true while the tree is cleared, refilled and named.
        _browserChanging = true;
        BrowserTree.Items.Clear();
        // Index 1 builds the fields view and 2 the searches view. Any other index, 0 included,
        // falls back to folders.
        switch (BrowserMode.SelectedIndex)
        {
            case 1: BuildFieldsBrowser(); break;
            case 2: BuildSearchesBrowser(); break;
            default: BuildFoldersBrowser(); break;
        }
        NameTreeItems(BrowserTree);
        _browserChanging = false;
    }

    private void BuildFoldersBrowser()
    {
        IReadOnlyList<DocumentFolder> roots = DocumentFolders.Build(_project);
        // A lone root folder opens expanded; with several roots, all start closed.
        foreach (DocumentFolder r in roots) { BrowserTree.Items.Add(FolderItem(r, roots.Count == 1)); }
        if (roots.Count == 0)
        { BrowserTree.Items.Add(Empty("No folders yet", "Folders come from where each document's file came from.")); }
    }

    private TreeViewItem FolderItem(DocumentFolder folder, bool expand)
    {
        var item = new TreeViewItem
        {
            Header = TreeHeader("", folder.Name, folder.Count), Tag = folder, IsExpanded = expand,
            ToolTip = folder.Path,
        };
        // Builds the tree recursively, with every level below the root collapsed.
        foreach (DocumentFolder c in folder.Children) { item.Items.Add(FolderItem(c, false)); }
        return item;
    }

    private void BuildFieldsBrowser()
    {
        Project project = _project;   // the lazy callbacks below use this copy: they outlive the guard
        bool any = false;
        // Only single-choice, multi-choice and yes/no fields are listed, since only they have a
        // fixed set of values to count.
        foreach (Field field in project.Fields.All.Where(f => f.Type is FieldType.SingleChoice or FieldType.MultiChoice or FieldType.YesNo))
        {
            any = true;
            var node = new TreeViewItem { Header = TreeHeader("", field.Name, null), IsExpanded = false };
            // The placeholder gives the node an expander arrow; the real values replace it on
            // first expand.
            node.Items.Add(new TreeViewItem());   // a placeholder, to give the expander its arrow
            node.Expanded += (_, _) =>
            {
                // Tag doubles as a filled flag, so counts are queried once, at the first expand,
                // and are not refreshed afterwards.
                if (node.Tag is not null) { return; }
                node.Tag = "filled";
                node.Items.Clear();
                // Yes/no fields get two fixed values; choice fields take the workspace's ordered
                // choice list.
                var choices = field.Type == FieldType.YesNo
                    ? new List<(object, string)> { (true, "Yes"), (false, "No") }
                    : project.Fields.OrderedChoices(field.Name).Select(c => ((object)c, c)).ToList();
                foreach ((object value, string label) in choices)
                {
                    // Each value costs one count query, plus one for blank. A field with three
                    // choices therefore makes four queries the first time it opens.
                    long count = project.Grid.Count(new FilterCondition(GridColumn.Field(field.Name), FilterOp.Equals, ValueCodec.Text(value)));
                    node.Items.Add(new TreeViewItem { Header = TreeHeader("", label, count), Tag = new FieldValueNode(field.Name, value, label) });
                }
                long unset = project.Grid.Count(new FilterCondition(GridColumn.Field(field.Name), FilterOp.IsBlank, null));
                node.Items.Add(new TreeViewItem { Header = TreeHeader("", "(Not set)", unset), Tag = new FieldValueNode(field.Name, null, "(Not set)") });
                NameTreeItems(node);
            };
            BrowserTree.Items.Add(node);
        }
        // When there are no choice fields, the tree shows a single explanatory entry instead of
        // staying empty.
        if (!any) { BrowserTree.Items.Add(Empty("No choice fields yet", "Choice and yes/no fields show here with how many documents have each value.")); }
    }
}
