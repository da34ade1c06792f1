using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Core.Storage;
using Ui = Studio.App.Pages.Ui;

namespace Studio.App;

// The shell's pages, tabs and viewer: what every page of the window goes through to show itself.
public partial class MainWindow
{
    /// <summary>Builds a page, or a card saying why it couldn't be read.</summary>
    private FrameworkElement BuildPage(NavPage page)
    {
        try { return page.Build(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            return CardsPage(Ui.Card(page.Title + " couldn't be shown", Ui.Text(ex.Message, true, 13)));
        }
    }

    /// <summary>Shows a page in its tab (opening the tab the first time), under the rail object it belongs to.
    /// <paramref name="refresh"/> builds it again when it is already open.</summary>
    private void ShowPage(string key, bool refresh = false)
    {
        if (_project is null) return;
        AllPagesOverlay.Visibility = Visibility.Collapsed;
        SwitchRail(RailFor(key), openMain: false);
        // A settings section opens inside the workspace settings page, not in a tab of its own.
        if (SettingsPages.Contains(key)) { ShowSettings(key, refresh); return; }
        if (key == Docs)
        {
            DocTabs.SelectedItem = DocumentsTab;
            _page = Docs;
            _itemTitle = null;
            UpdateBreadcrumb();
            return;
        }
        if (PageByKey(key) is not { } page) return;
        var tab = PageTabs.FirstOrDefault(t => t.Tag is TabInfo { IsItem: false } info && info.PageKey == key);
        if (tab is null)
            tab = NewTab(new TabInfo { PageKey = key, Title = page.Title }, page.Title, BuildPage(page));
        else if (refresh)
            tab.Content = BuildPage(page);
        _page = key;
        _itemTitle = null;
        SelectTab(tab);
        UpdateBreadcrumb();
    }

    /// <summary>Shows one item of the current page (a set, a field, a transcript) in its own tab; an item
    /// already open under the same <paramref name="id"/> gets the new content.</summary>
    private void ShowItem(string title, FrameworkElement content, string? id = null)
    {
        if (_project is null) return;
        var key = _page is { Length: > 0 } p ? p : Docs;
        var tab = id is null ? null : PageTabs.FirstOrDefault(t => t.Tag is TabInfo { IsItem: true } info
            && info.PageKey == key && info.Id == id);
        if (tab is null)
            tab = NewTab(new TabInfo { PageKey = key, Id = id, Title = title, IsItem = true }, title, content);
        else
        {
            tab.Content = content;
            SetTabTitle(tab, title);
        }
        _itemTitle = title;
        SelectTab(tab);
        UpdateBreadcrumb();
    }

    /// <summary>Closes a page tab (never All documents); the review tab closes the review.</summary>
    private void CloseTab(TabItem tab)
    {
        if (tab == DocumentsTab) return;
        if (tab.Tag is TabInfo { PageKey: ReviewKey } && _reviewMode) { ExitReview(); return; }
        if (tab.Content is ProcessPage process && !process.ConfirmLeave()) return;
        var owner = OwnerOf(tab);
        var at = owner.Items.IndexOf(tab);
        var wasSelected = owner.SelectedItem == tab;
        owner.Items.Remove(tab);
        if (wasSelected && owner.Items.Count > 0)
            owner.SelectedIndex = Math.Max(0, Math.Min(at - 1, owner.Items.Count - 1));
        UpdateSideVisibility();
        OnTabChanged();
    }

    /// <summary>The active tab changed: the page it shows becomes the current page, and what follows the
    /// page (the rail, the ribbon, the properties pane, the breadcrumb, the viewer) follows it.</summary>
    private void OnTabChanged()
    {
        // While a tab is being taken away the control can have nothing selected for a moment.
        if (ActiveTab is null) return;
        if (ActiveTab.Tag is TabInfo info)
        {
            _page = info.PageKey;
            _itemTitle = info.IsItem ? info.Title : null;
        }
        // The native viewer paints over anything, so it is covered while another page is in front.
        Viewer.NativeCovered = _viewerWindow is null && ActiveTab is { } t && t != DocumentsTab && _page != ReviewKey;
        RailTabChanged();
        UpdateProperties();
        UpdateBreadcrumb();
    }

    /// <summary>The window's title says where the person is: the workspace, the page, the item.</summary>
    private void UpdateBreadcrumb()
    {
        if (_project is null) { Title = App.Name; return; }
        var parts = new List<string> { _workspace?.Info.Name is { Length: > 0 } ws ? ws : _project.Name };
        if (_page is { Length: > 0 } key && key != Docs && PageByKey(key) is { } page) parts.Add(page.Title);
        if (_itemTitle is { Length: > 0 } item)
        {
            parts.Add(item);
            if (ActiveTab is { Tag: TabInfo { IsItem: true } } tab) SetTabTitle(tab, item);
        }
        Title = string.Join(" › ", parts) + " · " + App.Name;
    }

    /// <summary>The workspace's name, client and matter in the top bar.</summary>
    private void ShowWorkspaceHeader()
    {
        if (_project is null)
        {
            ProjectNameText.Text = "";
            ProjectPathText.Text = "";
            return;
        }
        var info = _workspace?.Info;
        ProjectNameText.Text = info?.Name is { Length: > 0 } name ? name : _project.Name;
        var about = info is null ? "" : string.Join(" · ", new[] { info.Client, info.Matter }.Where(s => !string.IsNullOrWhiteSpace(s)));
        ProjectPathText.Text = _project.IsUntitled ? "Not saved yet" : about.Length > 0 ? about + " · " + _project.FilePath : _project.FilePath;
        ProjectPathText.ToolTip = _project.FilePath;
        UnsavedBadge.Visibility = _project.IsUntitled ? Visibility.Visible : Visibility.Collapsed;
        UpdateBreadcrumb();
    }

    /// <summary>True when a saved workspace (not an untitled project) is open, so its files, copies and
    /// backups have a place.</summary>
    private bool WorkspaceReady() => _project is { IsUntitled: false } && _workspace is not null;

    /// <summary>The card a workspace-only page shows before the workspace is saved.</summary>
    private Border SaveFirstCard(string what) => Ui.Card(what,
        new StackPanel
        {
            Children =
            {
                Ui.Text(what + " needs a saved workspace. Save this one first, then come back.", true, 13),
                Ui.Primary("Save the workspace", () => SaveAs(), "Save this workspace to a file."),
            }
        });

    // ---- The viewer ------------------------------------------------------------

    /// <summary>Shows or hides the docked viewer beside the list; the three viewer toggles follow.</summary>
    private void SetViewer(bool on)
    {
        if (_settingViewer) return;
        _settingViewer = true;
        try
        {
            (ViewerToggle.IsChecked, HomeViewerToggle.IsChecked, GridViewerToggle.IsChecked) = (on, on, on);
            if (_viewerWindow is null)
            {
                if (!_viewerSplitterHooked && DocumentsBody is { } body)
                {
                    _viewerSplitterHooked = true;
                    var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Brush("Line") };
                    splitter.DragCompleted += (_, _) => _viewerWidth = ViewerColumn.ActualWidth;
                    body.Children.Add(At(splitter, 3));
                }
                if (on)
                {
                    SplitterColumn.Width = new GridLength(5);
                    ViewerColumn.MinWidth = 240;
                    ViewerColumn.Width = new GridLength(_viewerWidth > 0 ? _viewerWidth : Math.Max(360, ActualWidth * 0.4));
                    ViewerHost.Visibility = Visibility.Visible;
                }
                else
                {
                    if (ViewerColumn.ActualWidth > 0) _viewerWidth = ViewerColumn.ActualWidth;
                    ViewerColumn.MinWidth = 0;
                    ViewerColumn.Width = new GridLength(0);
                    SplitterColumn.Width = new GridLength(0);
                    ViewerHost.Visibility = Visibility.Collapsed;
                }
            }
        }
        finally { _settingViewer = false; }
        if (_reviewAttached) ApplyReviewList();
        UpdateViewer();
    }

    /// <summary>Shows the selected document in the viewer while the viewer is on screen.</summary>
    private void UpdateViewer()
    {
        if (_project is null) { Viewer.ShowDocument(null); return; }
        if (_viewerWindow is null && ViewerToggle.IsChecked != true) return;
        var row = DocGrid.SelectedItem as RowView;
        var doc = row is null ? null : _project.Documents.Find(row.Row.DocId);
        if (ReferenceEquals(doc, Viewer.CurrentDocument) || (doc is not null && Viewer.CurrentDocument?.RowId == doc.RowId)) return;
        Viewer.ShowDocument(doc);
    }

    /// <summary>In review the list gives its room to the viewer and the coding panel, unless the viewer
    /// floats in its own window; then the list stays beside the coding panel.</summary>
    private void ApplyReviewList()
    {
        if (!_reviewAttached) return;
        var showList = _viewerWindow is not null;
        if (ListHost is { } list) list.Visibility = showList ? Visibility.Visible : Visibility.Collapsed;
        ListColumn.Width = showList ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // With the list away, the docked viewer takes its room beside the coding panel.
        if (!showList && _viewerWindow is null && ViewerToggle.IsChecked == true)
            ViewerColumn.Width = new GridLength(1, GridUnitType.Star);
    }

    // ---- The grid's columns ----------------------------------------------------

    /// <summary>Two sort keys name the same column, whichever way they run.</summary>
    private static bool SameKey(GridSort a, GridSort b) =>
        a.BuiltIn == b.BuiltIn && string.Equals(a.FieldName, b.FieldName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The list's shown columns, in the order they stand.</summary>
    private IReadOnlyList<string> ListColumnNames() => DocGrid.Columns
        .Where(c => c.Visibility == Visibility.Visible && IndexOf(c) >= 0)
        .OrderBy(c => c.DisplayIndex)
        .Select(c => _columns[IndexOf(c)].Header)
        .ToList();

    /// <summary>Shows only a column set's columns, in its order and widths.</summary>
    private void ApplyView(List<ViewColumn> view)
    {
        if (_project is null || _columns is null) return;
        FieldsPanel.ShowOnly(view.Select(c => c.Name).ToList());
        var order = 0;
        foreach (var wanted in view)
        {
            var column = DocGrid.Columns.FirstOrDefault(c => IndexOf(c) is var i && i >= 0
                && string.Equals(_columns[i].Header, wanted.Name, StringComparison.OrdinalIgnoreCase));
            if (column is null) continue;
            if (wanted.Width > 0) column.Width = new DataGridLength(wanted.Width);
            if (order < DocGrid.Columns.Count) column.DisplayIndex = order++;
        }
        KeepDocIdInFront();
    }

    // ---- Exhibits --------------------------------------------------------------

    /// <summary>Every exhibit across the workspace's transcripts, once each: where it was first marked,
    /// what it links to and every transcript that names it. Cached until the rail moves or the page is built.</summary>
    private List<ExhibitRow> ExhibitRows()
    {
        if (_exhibitRows is not null) return _exhibitRows;
        var rows = new List<ExhibitRow>();
        if (_project is null) return rows;
        var byKey = new Dictionary<string, (Studio.Core.Transcripts.ExhibitEntry First, Studio.Core.Transcripts.Transcript? Marked,
            Studio.Core.Transcripts.PageLine? At, List<Studio.Core.Transcripts.Transcript> In)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var transcript in _project.Transcripts.All())
        {
            foreach (var entry in _project.Transcripts.ExhibitCatalog(transcript.Id))
            {
                if (!byKey.TryGetValue(entry.Key, out var seen))
                {
                    seen = (entry, null, null, new List<Studio.Core.Transcripts.Transcript>());
                    order.Add(entry.Key);
                }
                if (seen.Marked is null && entry.FirstMarked is { } at) { seen.Marked = transcript; seen.At = at; }
                if (seen.First.Link is null && entry.Link is not null) seen.First = entry;
                seen.In.Add(transcript);
                byKey[entry.Key] = seen;
            }
        }
        foreach (var key in order)
        {
            var (first, marked, at, inTranscripts) = byKey[key];
            rows.Add(new ExhibitRow(key, first.Name, first.Description, marked, at, first.Link, inTranscripts, first.Bates));
        }
        return _exhibitRows = rows;
    }

    // ---- Progress --------------------------------------------------------------

    /// <summary>Runs long work with the busy cover over the list, telling how far it has got.</summary>
    private async Task<T> RunWithProgress<T>(string what, long total, Func<Action<long>, Task<T>> work)
    {
        BusyText.Text = what + "…";
        BusyOverlay.Visibility = Visibility.Visible;
        StatusText.Text = what + "…";
        var was = IsEnabled;
        IsEnabled = false;
        try
        {
            return await work(done => Dispatcher.BeginInvoke(() =>
            {
                var text = total > 0
                    ? $"{what}: {done.ToString("N0", CultureInfo.CurrentCulture)} of {total.ToString("N0", CultureInfo.CurrentCulture)}"
                    : $"{what}: {done.ToString("N0", CultureInfo.CurrentCulture)}";
                BusyText.Text = text;
                StatusText.Text = text;
            })).ConfigureAwait(true);
        }
        finally
        {
            IsEnabled = was;
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }

    // ---- The window's place ---------------------------------------------------------

    /// <summary>The window opens where it was last closed (AppSettings.WindowBounds, "x,y,width,height", and
    /// WindowMaximized; the start card reads the same bounds) and says where it is when it closes.</summary>
    private void TrackPlacement()
    {
        if (_placementTracked) return;
        _placementTracked = true;
        var settings = AppSettings.Current;
        if (settings.WindowBounds?.Split(',') is { Length: 4 } parts
            && parts.Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : double.NaN).ToArray() is var b
            && !b.Any(double.IsNaN) && b[2] > 0 && b[3] > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (b[0], b[1], b[2], b[3]);
        }
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;
        Closing += (_, _) =>
        {
            var r = RestoreBounds;
            if (!r.IsEmpty)
                settings.WindowBounds = string.Join(",", new[] { r.Left, r.Top, r.Width, r.Height }.Select(v => v.ToString("0", CultureInfo.InvariantCulture)));
            settings.WindowMaximized = WindowState == WindowState.Maximized;
            settings.Save();
        };
    }
}
