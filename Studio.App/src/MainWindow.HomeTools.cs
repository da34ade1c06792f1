/*
 * Builds the home page's tool strip, its Templates and setup pages, and keeps the update badges in
 * step with the updater. BuildHomeTools creates the find box, its hint, popup and result list and
 * stores them in the _homeGo fields; FillHomeGo, HomeGo_PreviewKeyDown and OpenHomeGoPick read
 * those fields and do nothing until they exist. FillHomeGo fills the list with string section
 * headers mixed with HomeGoItem rows, and the key and pick handlers step over or ignore the
 * headers. AppPages supplies the app's page list to both the setup cards and the find results.
 * RefreshUpdateBadges can be called from any thread and redoes itself on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Studio.Imaging;
using Studio.App.Pages;


namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    FrameworkElement HomeTemplatesPage()
    {
        // The template list is read once when the page is built; Cast<object> suits the spec's
        // untyped rows, and each column casts a row back to ProjectTemplate.
        var items = Studio.Formats.ProjectTemplate.List().Cast<object>().ToList();
        // Open and the Use action discard the row they are given, so they start the same template
        // flow as the New button.
        return new Pages.ListPage(new Pages.ListPageSpec
        {
            Noun = "templates",
            NewLabel = "New workspace from a template",
            New = () => NewWorkspace(fromTemplate: true),
            Views = ["All templates"],
            Columns =
            [
                new Pages.ListColumn { Header = "Name", Value = o => ((Studio.Formats.ProjectTemplate)o).Name, Link = true, Width = 240 },
                new Pages.ListColumn { Header = "Tags and fields", Value = o => ((Studio.Formats.ProjectTemplate)o).Fields.Count.ToString("N0"), Width = 110 },
                new Pages.ListColumn { Header = "Coding layouts", Value = o => ((Studio.Formats.ProjectTemplate)o).Layouts.Count.ToString("N0"), Width = 90 },
                new Pages.ListColumn { Header = "Saved searches", Value = o => ((Studio.Formats.ProjectTemplate)o).Searches.Count.ToString("N0"), Width = 100 },
                new Pages.ListColumn { Header = "Column sets", Value = o => (((Studio.Formats.ProjectTemplate)o).ColumnViews?.Count ?? 0).ToString("N0"), Width = 100 },
                new Pages.ListColumn { Header = "Description", Value = o => ((Studio.Formats.ProjectTemplate)o).Description ?? "", Width = 360 }
            ],
            Items = items,
            Open = _ => NewWorkspace(fromTemplate: true),
            DefaultAction = new Pages.ListAction("Use", "Make a new workspace from a template.", _ => NewWorkspace(fromTemplate: true), false),
            MoreActions = [new Pages.ListAction("Delete", "Delete the selected templates from this computer.", rows =>
            {
                // Cancelling the confirmation returns before any template is deleted.
                if (!ConfirmDelete("templates", rows.Count)) return;
                foreach (var it in rows) Studio.Formats.ProjectTemplate.Delete(((Studio.Formats.ProjectTemplate)it).Name);
                // The list was captured when the page was built, so the Templates page is rebuilt
                // to drop the deleted rows.
                ShowHome("Templates");
            }, true)],
            EmptyGlyph = "\uE8A5", EmptyText = "No templates yet. Open a workspace and use Workspace settings › Templates › Save as a template."
        });
    }

    /// <summary>
    /// Home is always left out, and the comparison splits the rest: when more is false only
    /// Settings passes, because true != false; when more is true, Settings fails and Help, Updates
    /// and About pass.
    /// </summary>
    FrameworkElement HomeSetupPage(bool more = false)
    {
        var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var p in AppPages().Where(p => p.Title != "Home" && (p.Title == "Settings") != more))
        {
            var go = p.Open;
            var dock = new DockPanel();
            var open = Ui.Secondary("Open", () => go(), $"Open {p.Title}");
            DockPanel.SetDock(open, Dock.Right);
            dock.Children.Add(open);
            // Each known title gets its own description, and Updates gets an empty line.
            dock.Children.Add(Ui.Text(p.Title == "Settings" ? "How the app works for you: folders, the viewer, numbering, updates."
                : p.Title == "Help" ? "How every page and tool works."
                : p.Title == "About" ? "Version, license and contact details." : "", size: 13));
            var card = Ui.Card(p.Title, dock);
            card.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(card);
        }
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
    }

    FrameworkElement BuildHomeTools()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        strip.Children.Add(BuildHomeUpdateBadge());
        // The box, glyph, hint and popup share one grid cell. The glyph and hint are not
        // hit-testable so clicks reach the box, and the box's left padding of 26 leaves room for
        // the glyph.
        var find = new Grid { Width = 250, Margin = new Thickness(12, 0, 6, 0) };
        _homeGoBox = new TextBox { Height = 28, Padding = new Thickness(26, 2, 8, 2), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = Ui.Brush("Line"), ToolTip = "Type part of a workspace's name (Ctrl+/)" };
        AutomationProperties.SetName(_homeGoBox, "Find a workspace");
        find.Children.Add(_homeGoBox);
        find.Children.Add(new TextBlock { Text = "\uE721", FontFamily = Ui.Res<FontFamily>("IconFont"), Foreground = Ui.Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
        // The hint is shown only while the box is empty; FillHomeGo switches it.
        _homeGoHint = new TextBlock { Text = "Find a workspace… (Ctrl+/)", Foreground = Ui.Muted, Margin = new Thickness(27, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        find.Children.Add(_homeGoHint);
        _homeGoList = new ListBox { BorderThickness = new Thickness(0), Padding = new Thickness(0, 4, 0, 4) };
        AutomationProperties.SetName(_homeGoList, "Pages");
        // StaysOpen false lets a click outside the popup close it.
        _homeGoPopup = new Popup { PlacementTarget = _homeGoBox, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = new Border { Background = Brushes.White, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1), Width = 320, MaxHeight = 420, Child = _homeGoList } };
        find.Children.Add(_homeGoPopup);
        _homeGoBox.TextChanged += (_, _) => FillHomeGo();
        _homeGoBox.GotKeyboardFocus += (_, _) => FillHomeGo();
        // Running at Background priority lets focus settle first, so a move from the box into the
        // list leaves the popup open.
        _homeGoBox.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() => { if (!_homeGoList.IsKeyboardFocusWithin) _homeGoPopup.IsOpen = false; }, DispatcherPriority.Background);
        _homeGoBox.PreviewKeyDown += HomeGo_PreviewKeyDown;
        // A click opens whatever is selected; a header row is ignored by OpenHomeGoPick.
        _homeGoList.MouseUp += (_, _) => OpenHomeGoPick();
        _homeGoList.KeyDown += (_, e) => { if (e.Key == Key.Return) OpenHomeGoPick(); else if (e.Key == Key.Escape) _homeGoPopup.IsOpen = false; };
        strip.Children.Add(find);

        var favs = new Button { Style = Ui.Res<Style>("IconButton"), Content = "\uE728", Width = 32, Height = 28, ToolTip = "Starred and recent workspaces" };
        AutomationProperties.SetName(favs, "Starred and recent");
        favs.Click += (_, _) => HomeFavoritesMenu(favs);
        strip.Children.Add(favs);

        var user = new Button { Style = Ui.Res<Style>("IconButton"), Content = "\uE77B", Width = 32, Height = 28, ToolTip = "Settings, help and about" };
        AutomationProperties.SetName(user, "User menu");
        user.Click += (_, _) => UserMenu_Click(user, new RoutedEventArgs());
        strip.Children.Add(user);

        // Ctrl+/ anywhere in the window, handled events included: jump into the Go to box.
        AddHandler(PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // The handler is added with handledEventsToo, so it runs even when a child has already
            // handled the key. It acts only while the home host is visible, on Ctrl plus the slash
            // key or the numpad divide key.
            if (!HomeHost.IsVisible || Keyboard.Modifiers != ModifierKeys.Control || e.Key is not (Key.OemQuestion or Key.Divide)) return;
            _homeGoBox.Focus(); _homeGoBox.SelectAll(); e.Handled = true;
        }), true);
        return strip;
    }

    void FillHomeGo()
    {
        // All four controls come from BuildHomeTools, and until then this returns.
        if (_homeGoBox == null || _homeGoList == null || _homeGoPopup == null || _homeGoHint == null) return;
        _homeGoHint.Visibility = _homeGoBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint follows the text at all times, but the list is rebuilt only while the box or
        // the list has keyboard focus.
        if (!_homeGoBox.IsKeyboardFocused && !_homeGoList.IsKeyboardFocusWithin) return;
        var q = _homeGoBox.Text.Trim();
        var items = new List<object>();
        // A section adds its title as a plain string followed by its rows, and an empty section
        // adds nothing, header included.
        void Section(string title, IEnumerable<HomeGoItem> rows) { var r = rows.ToList(); if (!r.Any()) return; items.Add(title); items.AddRange(r); }
        // An empty query matches everything; otherwise the match is a case-insensitive substring
        // search.
        bool match(string words) => q.Length == 0 || words.Contains(q, StringComparison.OrdinalIgnoreCase);
        // Each pair is the label that is matched and shown, followed by the value passed to
        // ShowHome.
        Section("Start", new[] { ("Recent", "Recent"), ("Starred", "Starred"), ("All workspaces", "All"), ("Templates", "Templates"), ("Settings", Set) }.Where(p => match(p.Item1)).Select(p => new HomeGoItem(p.Item1, () => ShowHome(p.Item2))));
        // The matched text adds keywords to the title, so typing "viewer" also lists Settings.
        Section("App", AppPages().Where(a => match($"{a.Title} {(a.Title == "Settings" ? "Folders, viewer, view and ingest reports, updates" : a.Title == "Help" ? "Guides and your own notes" : a.Title == "About" ? "Version, credits and support" : "")}")).Select(a => new HomeGoItem(a.Title, a.Open)));
        // Starred workspaces come first, then the most recently opened, capped at RecentCount.
        var recent = StartView.LoadItems().Where(p => match($"{p.Name} {p.Path}")).OrderByDescending(p => p.Pinned).ThenByDescending(p => p.Recent.LastOpened).Take(RecentCount);
        Section(q.Length == 0 ? "Starred workspaces" : "Workspaces", recent.Select(p => new HomeGoItem(p.Name, () => OpenFromHome(p))));
        _homeGoList.ItemsSource = items;
        // This selects the first real row, skipping the header at index 0, or gives -1 when there
        // are no rows.
        _homeGoList.SelectedIndex = items.FindIndex(i => i is HomeGoItem);
        // When nothing matches the list is empty and the popup closes.
        _homeGoPopup.IsOpen = items.Count > 0;
    }

    void HomeGo_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_homeGoBox == null || _homeGoList == null || _homeGoPopup == null) return;
        // Escape clears the query, closes the popup and drops focus from the box.
        if (e.Key == Key.Escape) { _homeGoBox.Text = ""; _homeGoPopup.IsOpen = false; Keyboard.ClearFocus(); e.Handled = true; return; }
        if (e.Key == Key.Return) { OpenHomeGoPick(); e.Handled = true; return; }
        if (e.Key is Key.Down or Key.Up && _homeGoList.Items.Count > 0)
        {
            var i = _homeGoList.SelectedIndex;
            // The index moves one step, clamped to the list, and repeats while it lands on a
            // header away from both ends. For the items [Start, Recent, Starred, App, Settings]
            // with Starred at 2 selected, Down reaches the App header at 3, then Settings at 4.
            // With Recent at 1 selected, Up stops on the header at 0, and the check below leaves
            // Recent selected.
            do { i = Math.Clamp(i + (e.Key == Key.Down ? 1 : -1), 0, _homeGoList.Items.Count - 1); }
            while (_homeGoList.Items[i] is not HomeGoItem && i > 0 && i < _homeGoList.Items.Count - 1);
            if (_homeGoList.Items[i] is HomeGoItem) _homeGoList.SelectedIndex = i;
            _homeGoList.ScrollIntoView(_homeGoList.SelectedItem);
            e.Handled = true;
        }
    }

    void OpenHomeGoPick()
    {
        // A header or an empty selection does nothing.
        if (_homeGoList?.SelectedItem is not HomeGoItem it) return;
        _homeGoPopup.IsOpen = false;
        _homeGoBox.Text = "";
        Keyboard.ClearFocus();
        // The popup and query are reset first, and only then does the chosen page open.
        it.Open();
    }

    void HomeFavoritesMenu(Button anchor)
    {
        // The menu is rebuilt from the saved workspace list on each click.
        var all = StartView.LoadItems();
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Starred workspaces", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        // Starred entries are sorted by name, ignoring case under the current culture.
        var starred = all.Where(p => p.Pinned).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (starred.Count == 0) menu.Items.Add(new MenuItem { Header = "Click the star on a workspace to keep it here.", IsEnabled = false });
        foreach (var p in starred) menu.Items.Add(Ui.MenuItem(p.Name, () => OpenFromHome(p), p.Path));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Recents", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        // Workspaces never opened carry the default date and are left out. The rest run newest
        // first, capped at RecentCount, and a starred workspace can also show here.
        var recent = all.Where(p => p.Recent.LastOpened != default(DateTime)).OrderByDescending(p => p.Recent.LastOpened).Take(RecentCount).ToList();
        if (recent.Count == 0) menu.Items.Add(new MenuItem { Header = "Workspaces you open show up here.", IsEnabled = false });
        foreach (var p in recent) menu.Items.Add(Ui.MenuItem($"{p.Name}  ·  {p.LastOpenedText}", () => OpenFromHome(p), p.Path));
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>The app's own pages, each with what opens it: home, then the backstage's settings, help, updates and about.</summary>
    List<(string Title, Action Open)> AppPages() =>
    [
        ("Home", () => ShowHome("Recent")),
        ("Settings", () => { BackstageTabs.SelectedItem = OptionsTab; Backstage.IsOpen = true; }),
        ("Help", ShowHelpPage),
        ("Updates", () => { BackstageTabs.SelectedItem = UpdatesTab; Backstage.IsOpen = true; }),
        ("About", () => { BackstageTabs.SelectedItem = AboutTab; Backstage.IsOpen = true; }),
    ];

    /// <summary>The home page's update badge: there while a newer version is out, opening the updates page.</summary>
    Button BuildHomeUpdateBadge()
    {
        // The button is kept in a field so RefreshUpdateBadges can change it later.
        _homeUpdateBadge = new Button { Height = 28, Padding = new Thickness(10, 0, 10, 0), ToolTip = "A newer version of the app is out. Click to see it." };
        _homeUpdateBadge.Click += (_, _) => ShowUpdatesPage();
        // The badge takes the updater's current state at once rather than waiting for the next
        // refresh.
        RefreshUpdateBadges();
        return _homeUpdateBadge;
    }

    /// <summary>The home page's and the status bar's update badges follow the updater: shown while a newer
    /// version is out, saying whether it is downloading or ready to install.</summary>
    internal void RefreshUpdateBadges()
    {
        // The updater may call this off the UI thread, and the call is reposted to the dispatcher
        // before any control is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshUpdateBadges);
            return;
        }
        var updater = AppUpdater.Current;
        // While downloading, the progress fraction shows as a whole percent, so 0.42 reads as
        // about 42%. When ready, the text says the update installs on close; otherwise it names
        // the available version, or is empty.
        string text = updater.State switch
        {
            UpdateState.Downloading => $"Downloading the update ({updater.Progress:P0})",
            UpdateState.Ready => "Update ready: it installs when you close the app",
            _ => updater.Available is { } update ? $"Version {update.Version} is out" : "",
        };
        // Visibility follows ShowBadge alone and does not depend on the text.
        var show = updater.ShowBadge ? Visibility.Visible : Visibility.Collapsed;
        UpdateBadgeText.Text = text;
        UpdateBadge.Visibility = show;
        // The home badge is null until BuildHomeUpdateBadge has run, while the status bar badge
        // always exists.
        if (_homeUpdateBadge is not null)
        {
            _homeUpdateBadge.Content = text;
            _homeUpdateBadge.Visibility = show;
        }
    }
}
