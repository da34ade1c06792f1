using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core;
using Studio.Core.Storage;
using Studio.Core.Sets;
using Studio.Media;
using NaturalKind = Studio.App.Pages.NaturalKind;

namespace Studio.App;

public partial class MainWindow
{
    // The right section of the settings page: the same tab, only its contents change.
    private void ShowSettingsSection(string key)
    {
        if (_settingsHost is null || _settingsList is null || PageByKey(key) is not { } page) return;
        // The page in view is asked first whether it can be left.
        if (_settingsHost.Child is ILeavePage leaving && _settingsSection != key && !leaving.ConfirmLeave()) return;
        _settingsSection = key;
        foreach (var button in _settingsList.Children.OfType<Button>())
        {
            var on = Equals(button.Tag, key);
            // The template is applied so the "Bg" border exists even on a button not yet laid out.
            button.ApplyTemplate();
            if (button.Template.FindName("Bg", button) is Border bg)
            {
                bg.Background = on ? Ui.Brush("BrandSoft") : Brushes.Transparent;
                bg.BorderBrush = on ? Ui.Brush("Brand") : Brushes.Transparent;
            }
            if (button.Content is TextBlock label) label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        _settingsHost.Child = BuildPage(page);
        RefreshExplorerKind(key);
    }

    // Settings opens at the given section. When its tab is already docked it switches to that tab rather than
    // opening another.
    private void ShowSettings(string key, bool force)
    {
        var docked = PageTabs.FirstOrDefault(t => t.Tag is TabInfo { IsItem: false, PageKey: SettingsKey });
        // The tab only counts as docked when the settings host really sits under it; otherwise the
        // page is built afresh.
        if (docked is not null && _settingsHost is not null && IsInTab(docked, _settingsHost))
        {
            SelectTab(docked);
            // force rebuilds the section even when it is already the one shown.
            if (force || _settingsSection != key) ShowSettingsSection(key);
        }
        else
        {
            // The section is set first so the page built by ShowPage opens on it.
            _settingsSection = key;
            ShowPage(SettingsKey, docked is not null);
        }
        _page = SettingsKey;
        if (PageByKey(key) is { } page) AddRecent(key, null, page.Title);
    }

    // Does this element live under the tab's own page, and not some other one.
    private static bool IsInTab(TabItem tab, DependencyObject element)
    {
        // Climbs the visual tree, and the logical tree where the visual one ends, so elements not
        // yet shown are still found.
        for (var p = element; p is not null; p = VisualTreeHelper.GetParent(p) ?? LogicalTreeHelper.GetParent(p))
            if (ReferenceEquals(p, tab.Content)) return true;
        return false;
    }

    // The rail object a page belongs under. "Documents" for the main thing, "Reports" for the report family, and so on.
    private RailObject RailFor(string key)
    {
        // Settings and each of its sections are checked before the map, so they always land under
        // Settings.
        if (key == SettingsKey || SettingsPages.Contains(key)) return RailObject.Settings;
        // The map is built once, on first use, and kept.
        _railMap ??= new Dictionary<string, RailObject>(StringComparer.Ordinal)
        {
            [ShortMessagesKey] = RailObject.ShortMessages, [ReceivedKey] = RailObject.Received,
            [TranscriptsKey] = RailObject.Transcripts, [ExhibitsKey] = RailObject.Exhibits,
            [PrivilegeLogKey] = RailObject.PrivilegeLog,
            [SetKinds.ProductionSet.Page] = RailObject.Productions,
            [SetKinds.TrialBinder.Page] = RailObject.Binders,
            [SetKinds.ImagingSet.Page] = RailObject.Processing,
            [SetKinds.OcrSet.Page] = RailObject.Processing,
            ["Files"] = RailObject.Processing,
            ["Reports"] = RailObject.Reports, [SetKinds.SearchTermReport.Page] = RailObject.Reports,
            ["ReviewerStats"] = RailObject.Reports, ["ChangeHistory"] = RailObject.Reports,
            // The processing sets list under Jobs.
            ["ProcessingSets"] = RailObject.Jobs,
        };
        // Any key not listed belongs under Documents.
        return _railMap.TryGetValue(key, out var o) ? o : RailObject.Documents;
    }

    // Whether the current rail object shows a properties pane on the right.
    private bool RailShowsProperties => _rail is not
        (RailObject.ShortMessages or RailObject.Received or RailObject.Exhibits or RailObject.Settings or RailObject.Jobs);

    private static RailEntry EntryOf(RailObject o) => RailEntries.First(e => e.Object == o);

    // The items under the Review object.
    private IEnumerable<NavPage> RailPages() => new[]
    {
        new NavPage(ExhibitsKey, ExhibitsKey, "Review", false, ExhibitsPage, "Every exhibit across all the transcripts: where it was marked and the document it is."),
        new NavPage(ShortMessagesKey, "Short messages", "Review", false, ShortMessagesPage, "Every conversation: chat, texts and phones. Bring them in and export them as RSMF."),
        new NavPage(ReceivedKey, "Received productions", "Review", false, ReceivedProductionsPage, "Productions the other side sent: who, when, the volume and its numbers, what was found wrong and the deficiency letter."),
    };

    // The rail: a column down the left edge holding the objects of the work at the top and the application's own
    // entries at the bottom. Built by code rather than markup.
    private void SetUpRail()
    {
        _railColumn = new ColumnDefinition { Width = GridLength.Auto };
        // Every existing child moves one column right so the inserted rail column takes column 0
        // without covering the workbench's own content.
        foreach (UIElement child in Workbench.Children) Grid.SetColumn(child, Grid.GetColumn(child) + 1);
        Workbench.ColumnDefinitions.Insert(0, _railColumn);
        var objects = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var bottom = new StackPanel();
        // Jobs and the privilege log appear only when their feature is shown.
        foreach (var entry in RailEntries.Where(e => (ProcessingShown || e.Object != RailObject.Jobs)
            && (PrivilegeLogShown || e.Object != RailObject.PrivilegeLog)))
        {
            (entry.Bottom ? bottom : objects).Children.Add(MakeRailItem(entry));
        }
        // Collapse or widen the rail. The choice is remembered.
        _railCollapseGlyph = new TextBlock { FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 11, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
        var collapse = Ui.Plain(new Border { Height = 28, Background = Brushes.Transparent, Child = _railCollapseGlyph, Padding = new Thickness(18, 0, 0, 0) },
            () => SetRailCollapsed(!AppSettings.Current.RailCollapsed, true), "Show only the icons, or the names too");
        AutomationProperties.SetName(collapse, "Collapse the rail");
        bottom.Children.Insert(0, new Border { Height = 1, Background = Ui.Brush("Line"), Margin = new Thickness(8, 4, 8, 4) });
        bottom.Children.Add(collapse);
        var rail = new DockPanel();
        DockPanel.SetDock(objects, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        rail.Children.Add(objects);
        rail.Children.Add(bottom);
        // The last child of a DockPanel fills the rest, so this empty element takes the space
        // between the top and bottom groups.
        rail.Children.Add(new FrameworkElement());
        // Its own border, beside the workbench, with a line on its right; hidden until a project is open.
        _railPane = new Border { Background = Ui.Brush("Surface"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 1, 0), Child = rail, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_railPane, "Workspace objects");
        Grid.SetColumn(_railPane, 0);
        Workbench.Children.Add(_railPane);
        // save is false: the stored value is only being applied at start, not changed.
        SetRailCollapsed(AppSettings.Current.RailCollapsed, false);
        SetUpObjectRibbon();
        ApplyFeatureSwitches();
        PreviewKeyDown += (_, e) =>
        {
            if (_project is null || _railPane.Visibility != Visibility.Visible) return;
            // Alt+Left arrives as Key.System with the real key in SystemKey.
            if (e.Key == Key.System && e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                RailBack();
                e.Handled = true;
            }
        };
        // The mouse's back button, where the mouse has one.
        PreviewMouseDown += (_, e) =>
        {
            // Unlike Alt+Left, the mouse back button works while the rail is hidden, as long as a
            // project is open.
            if (_project is null || e.ChangedButton != MouseButton.XButton1) return;
            RailBack();
            e.Handled = true;
        };
    }

    // A rail row: a fixed icon cell, then a non-wrapping name that is clipped rather than reshaping the rail.
    private static Grid RailRow(string glyph, string text, out TextBlock name)
    {
        var row = new Grid { Height = 34, Background = Brushes.Transparent };
        // The 3-wide first column holds the selection marker added by MakeRailItem.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new TextBlock { Text = glyph, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 16, Foreground = Ui.Brush("StripText"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 1); row.Children.Add(icon);
        name = new TextBlock { Text = text, Foreground = Ui.Brush("StripText"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 2); row.Children.Add(name);
        return row;
    }

    // One rail object.
    private UIElement MakeRailItem(RailEntry entry)
    {
        var row = RailRow(entry.Glyph, entry.Name, out var name);
        // Relies on RailRow adding the icon first.
        var icon = (TextBlock)row.Children[0];
        var marker = new Border { Background = Ui.Brush("Amber"), CornerRadius = new CornerRadius(0, 2, 2, 0), Margin = new Thickness(0, 6, 0, 6), Visibility = Visibility.Hidden };
        row.Children.Add(marker);
        var text = new TextBlock { FontSize = 11, Foreground = Ui.Brush("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
        var badge = new Border { Child = text, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(4, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Background = Ui.Brush("LineLight"), Visibility = Visibility.Collapsed };
        Grid.SetColumn(badge, 3); row.Children.Add(badge);
        var back = new Border { Child = row, CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 1, 4, 1), Background = Brushes.Transparent };
        var button = Ui.Plain(back, () => RailClick(entry.Object), entry.Tip);
        AutomationProperties.SetName(button, entry.Name);
        // Hover styling is skipped on the selected object so it keeps its selection background.
        back.MouseEnter += (_, _) => { if (_rail != entry.Object) back.Background = Ui.Brush("PaneHover"); };
        back.MouseLeave += (_, _) => { if (_rail != entry.Object) back.Background = Brushes.Transparent; };
        // Replaces any earlier item for the same object, so one entry holds the styled parts per
        // object.
        _railItems[entry.Object] = new RailItem { Back = back, Marker = marker, Icon = icon, Name = name, Badge = badge, BadgeText = text, Entry = entry };
        return button;
    }

    // Whole names, or icons only with the tip naming each.
    private void SetRailCollapsed(bool collapsed, bool save = true)
    {
        if (_railPane is null) return;
        AppSettings.Current.RailCollapsed = collapsed;
        _railPane.Width = collapsed ? RailNarrow : RailWide;
        foreach (var item in _railItems.Values)
        {
            item.Name.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            ShowBadge(item);
        }
        // The glyph shows the direction of the next click.
        if (_railCollapseGlyph is not null) _railCollapseGlyph.Text = collapsed ? "\uE76C" : "\uE76B";
        UpdateRailTips();
        if (save) AppSettings.Current.Save();
    }

    private void UpdateRailTips()
    {
        var collapsed = AppSettings.Current.RailCollapsed;
        foreach (var item in _railItems.Values)
        {
            // Only items whose row sits inside a button get a tip.
            if (item.Back.Parent is not Button button) continue;
            // Collapsed, the names are hidden, so the tip carries the name and count, e.g. a count
            // of 1234 reads "(1,234)" in an en-US culture.
            button.ToolTip = !collapsed ? item.Entry.Tip : item.Entry.Name + (item.Count is > 0 ? $" ({item.Count:N0})" : "") + "\n" + item.Entry.Tip;
        }
    }

    private void ResetRail()
    {
        _railTabs.Clear();
        _railSelected.Clear();
        _railBack.Clear();
        _exhibitRows = null;
        _railLinks = null;
        _rail = RailObject.Documents;
        DocumentsTab.Visibility = Visibility.Visible;
        // The rail is shown only while a project is open.
        if (_railPane is not null) _railPane.Visibility = _project is null ? Visibility.Collapsed : Visibility.Visible;
        MarkRail();
    }

    // A click: on the current object it opens its main page, on another it switches to that object.
    private void RailClick(RailObject to)
    {
        if (_project is null) return;
        // Clicking the current object reopens its main page rather than switching.
        if (to == _rail) { ShowPage(EntryOf(to).MainPage, false); return; }
        SwitchRail(to, openMain: true);
    }

    // Move to another rail object. Each object remembers the tabs it had open and the one selected, and gets them
    // back when it is chosen again.
    private bool SwitchRail(RailObject to, bool openMain, bool remember = true)
    {
        if (_project is null) return false;
        // Returns true when already there, so callers treat it as a successful switch.
        if (to == _rail) return true;
        // Leave review and commit a pending grid edit before the tabs move.
        if (ActiveTab.Tag is TabInfo { PageKey: "Review" }) ExitReview();
        CommitGridEdit();
        if (remember) PushRailSpot();
        // While the flag is set, RailTabChanged ignores the selection churn caused by removing and
        // adding tabs; the finally block clears it even when a step throws.
        _railSwitching = true;
        try
        {
            var selected = ActiveTab;
            var keep = new List<(TabItem, bool)>();
            foreach (var t in PageTabs.ToList())
            {
                var home = OwnerOf(t);
                // The flag records whether the tab sat in the side pane, so the return trip can
                // put it back on the same side; with no side pane it falls back to DocTabs.
                keep.Add((t, !ReferenceEquals(home, DocTabs)));
                home.Items.Remove(t);
            }
            _railTabs[_rail] = keep;
            _railSelected[_rail] = selected;
            _rail = to;
            DocumentsTab.Visibility = to == RailObject.Documents ? Visibility.Visible : Visibility.Collapsed;
            // Remove rather than read: the tabs are handed back to the object's panes here, so the
            // stored list must not survive to be added a second time.
            if (_railTabs.Remove(to, out var back))
                foreach (var (t, side) in back) (side && _sideTabs is not null ? _sideTabs : DocTabs).Items.Add(t);
            UpdateSideVisibility();
            // The remembered tab is used only if it came back with the object; otherwise Documents
            // falls back to its list and any other object to its first tab.
            if (_railSelected.GetValueOrDefault(to) is { } remembered && PageTabs.Contains(remembered)) SelectTab(remembered);
            else if (to == RailObject.Documents) DocTabs.SelectedItem = DocumentsTab;
            else if (PageTabs.FirstOrDefault() is { } any) SelectTab(any);
        }
        finally { _railSwitching = false; }
        // Both caches hold rows for the object just left and are rebuilt for the new one.
        _railLinks = null;
        _exhibitRows = null;
        MarkRail();
        BuildExplorer();
        // The same hook the tab handler runs: docked tabs arrive through the bulk add above, not a per-tab handler.
        OnTabChanged();
        // An object with no tabs of its own would show an empty area, so its main page is opened;
        // Documents keeps its list tab instead.
        if (openMain && to != RailObject.Documents && !PageTabs.Any()) ShowPage(EntryOf(to).MainPage, false);
        QueueRailCounts();
        return true;
    }

    // When the tab changes: wire a privilege log's way to open a document, refresh the ribbon group and, on an object
    // other than Documents, keep the hidden Documents tab from being the one shown.
    private void RailTabChanged()
    {
        if (ActiveTab.Content is PrivilegeLogView log) log.OpenDocument ??= OpenDocumentRow;
        // The ribbon group follows the tab.
        QueueObjectRibbon();
        // Only when another object is active and the hidden Documents tab has become selected does
        // the selection need moving off it.
        if (_railSwitching || _project is null || _rail == RailObject.Documents || !ReferenceEquals(ActiveTab, DocumentsTab)) return;
        // Deferred to Background priority so the redirect runs after the current selection change
        // settles; the state is checked again inside because it may have changed by then.
        Dispatcher.BeginInvoke(() =>
        {
            if (_project is null || _rail == RailObject.Documents || !ReferenceEquals(ActiveTab, DocumentsTab)) return;
            if (PageTabs.FirstOrDefault() is { } any) SelectTab(any);
            else ShowPage(EntryOf(_rail).MainPage, false);
        }, DispatcherPriority.Background);
    }

    // The selection styling, per object. Kept apart from SwitchRail so a content switch that keeps the object can
    // restyle without rebuilding.
    private void MarkRail()
    {
        foreach (var (obj, item) in _railItems)
        {
            var on = obj == _rail;
            item.Back.Background = on ? Ui.Brush("BrandSoft") : Brushes.Transparent;
            item.Marker.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            item.Name.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            item.Name.Foreground = on ? Ui.Brush("Brand") : Ui.Brush("StripText");
            item.Icon.Foreground = on ? Ui.Brush("Brand") : Ui.Brush("StripText");
        }
    }

    // The selected document-list row, so the back button can return to it.
    private long? PickedRow => DocGrid.SelectedItem is RowView r ? r.Row.RowId : null;

    private void PushRailSpot()
    {
        // On the Documents list the spot also keeps the selected row.
        var spot = new RailSpot(_rail, ActiveTab, _rail == RailObject.Documents && ReferenceEquals(ActiveTab, DocumentsTab) ? PickedRow : null);
        // A spot equal to the top one is not pushed again, so repeated switches from the same
        // place cost one back step.
        if (_railBack.Count > 0 && _railBack[^1] == spot) return;
        _railBack.Add(spot);
        // The history keeps at most the 50 latest spots, dropping the oldest first.
        if (_railBack.Count > 50) _railBack.RemoveAt(0);
    }

    // The back button. In review it steps back within the review; otherwise it returns to the last spot: its object,
    // its tab and, on the list, its row.
    private void RailBack()
    {
        // In review the back action steps within the review and never touches the rail history.
        if (_project is not null && ActiveTab.Tag is TabInfo { PageKey: "Review" }) { ReviewBack(); return; }
        if (_project is null || _railBack.Count == 0) return;
        var spot = _railBack[^1];
        _railBack.RemoveAt(_railBack.Count - 1);
        // remember is false so going back does not push the spot it just left, which would make
        // the next back return here.
        if (spot.Rail != _rail) SwitchRail(spot.Rail, openMain: true, remember: false);
        // The tab may have been closed since the spot was taken, so it is selected only if it is
        // still open.
        if (spot.Tab is { } tab && (PageTabs.Contains(tab) || ReferenceEquals(tab, DocumentsTab))) SelectTab(tab);
        if (spot.DocRow is { } row && _rail == RailObject.Documents && ReferenceEquals(ActiveTab, DocumentsTab)) GoToRow(row);
    }

    /// <summary>The pages and items most recently shown, newest first (page key, item id, title).</summary>
    private readonly List<(string Key, string? Id, string Title)> _recentPlaces = [];

    /// <summary>Puts a page (or one item of it) at the top of the recent places, once, keeping the latest 20.</summary>
    private void AddRecent(string key, string? id, string title)
    {
        _recentPlaces.RemoveAll(p => p.Key == key && p.Id == id);
        _recentPlaces.Insert(0, (key, id, title));
        if (_recentPlaces.Count > 20) _recentPlaces.RemoveAt(_recentPlaces.Count - 1);
    }

    /// <summary>A rail count, or none when it can't be had (a table this workspace hasn't made yet).</summary>
    private static long? SafeCount(Func<long> count)
    {
        try { return count(); }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException) { return null; }
    }

    /// <summary>One number from the open workspace.</summary>
    private long Count(string sql, params (string, object?)[] parameters)
    {
        using var command = _project!.Command(sql, parameters);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Coalesce bursts: one refresh once the application is idle.
    private void QueueRailCounts()
    {
        // Several calls before the idle callback runs schedule only one refresh; the flag is
        // cleared inside the callback so a later call can queue again.
        if (_railCountsQueued) return;
        _railCountsQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _railCountsQueued = false;
            RefreshRailCounts();
        }, DispatcherPriority.ApplicationIdle);
    }

    // The badges beside the rail objects: each is the count of what lies behind it.
    private void RefreshRailCounts()
    {
        // The field is read once into p so every count below uses the same project even if the
        // field changes meanwhile.
        Project p; if ((p = _project!) is null) return;
        SetRailCount(RailObject.Documents, SafeCount(() => Count("SELECT COUNT(*) FROM documents")));
        SetRailCount(RailObject.ShortMessages, SafeCount(() => Count("SELECT COUNT(*) FROM message_histories")));
        SetRailCount(RailObject.Received, SafeCount(() => Count("SELECT COUNT(*) FROM received_productions")));
        SetRailCount(RailObject.Transcripts, SafeCount(() => Count("SELECT COUNT(*) FROM transcripts")));
        SetRailCount(RailObject.Exhibits, SafeCount(() => Count("SELECT COUNT(*) FROM exhibits")));
        // The privilege log counts the entries still withheld, not those released, superseded or redacted.
        SetRailCount(RailObject.PrivilegeLog, SafeCount(() => Count(@"SELECT CASE WHEN EXISTS(SELECT 1 FROM privilege_entries) THEN (SELECT COUNT(*) FROM privilege_entries WHERE released_at IS NULL AND superseded_at IS NULL AND redacted_at IS NULL) ELSE (SELECT COUNT(*) FROM documents WHERE privilege_code <> '' AND privilege_released_at IS NULL AND privilege_superseded_at IS NULL AND privilege_redacted_at IS NULL) END")));
        var items = new ItemStore(p);
        SetRailCount(RailObject.Productions, SafeCount(() => Count("SELECT COUNT(*) FROM production_sets")));
        SetRailCount(RailObject.Binders, SafeCount(() => Count("SELECT COUNT(*) FROM trial_binders")));
        // Search term reports count under Processing only while the setting is not "1", and under
        // Reports only while it is not "1"; when it is "1", Processing counts every other kind and
        // Reports counts none.
        SetRailCount(RailObject.Processing, SafeCount(() => Count("SELECT COUNT(*) FROM sets WHERE kind <> 'SEARCH_TERM_REPORT' OR @retired <> '1'", ("@retired", Setting.ValueOf(p, NaturalKind.XmlKey)))));
        SetRailCount(RailObject.Reports, SafeCount(() => Count("SELECT COUNT(*) FROM sets WHERE kind = 'SEARCH_TERM_REPORT' AND @retired <> '1'", ("@retired", Setting.ValueOf(p, NaturalKind.XmlKey)))));
        UpdateRailTips();
    }

    private void SetRailCount(RailObject obj, long? count)
    {
        if (!_railItems.TryGetValue(obj, out var item)) return;
        item.Count = count;
        // A null count leaves the text empty rather than showing zero.
        item.BadgeText.Text = count?.ToString("N0", CultureInfo.CurrentCulture) ?? "";
        ShowBadge(item);
    }

    private static void ShowBadge(RailItem item)
    {
        // Badges show only in the wide rail and only for a count above zero; a null count, from a
        // failed query, hides the badge.
        item.Badge.Visibility = !AppSettings.Current.RailCollapsed && item.Count is > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

}
