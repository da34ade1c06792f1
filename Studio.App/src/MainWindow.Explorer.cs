/*
 * Builds and drives the main window's explorer tree, its context menus, the properties pane and
 * the find box. BuildExplorer fills the tree in one of two ways: rail branches when the current
 * rail has kinds of its own (or Received groups), otherwise the folders, tags or saved-searches
 * view. Each node's Tag records what it stands for. ExplorerOpen and ExplorerMenu switch on that
 * Tag to open pages, apply filters or build menu entries. The _explorerChanging flag is raised
 * around every rebuild so that ExplorerTree_SelectedItemChanged ignores selections caused by
 * clearing and refilling. The find box turns its text into a filter kept in _quick under FindKey,
 * then re-sorts the grid.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Fluent;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NAudio.Wave;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Core.Workspaces;

namespace Studio.App;

public partial class MainWindow
{
    private void PropertiesClose_Click(object sender, RoutedEventArgs e) => SetPropertiesPane(false);

    /// <summary>
    /// Does nothing without a project. Every path through here clears the tree and the rail-kind
    /// map, and lowers _explorerChanging again before returning.
    /// </summary>
    private void BuildExplorer()
    {
        if (_project is null)
            return;
        // Raised before the tree is cleared, because clearing can move the selection and the
        // selection handler would otherwise open a page mid-rebuild.
        _explorerChanging = true;
        ExplorerTree.Items.Clear();
        // The map is refilled only by BuildRailExplorer; clearing it keeps RailExplorerOpen and
        // RefreshExplorerKind from matching branches of the discarded tree.
        _explorerKinds.Clear();
        // The lazy fill lambdas below capture this local, so they keep reading the project this
        // tree was built for.
        var project = _project;
        // The rail path skips the switch, so it names the items and lowers the flag itself before
        // leaving.
        if (BuildRailExplorer())
        {
            NameTreeItems(ExplorerTree);
            _explorerChanging = false;
            return;
        }
        switch (_explorerView)
        {
            case ExplorerView.Tags:
            {
                // Only choice, yes/no and multi-choice fields get a branch, and each is lazy, so
                // value counts are only queried when a field is opened.
                var tags = Node("\uE8EC", "Tags", null, null,
                    tip: "Each tag field with its values and how many documents have each one.");
                tags.IsExpanded = true;
                var any = false;
                foreach (var field in project.Fields.All.Where(
                    f => f.Type is FieldType.Choice or FieldType.Yes or FieldType.MultiChoice))
                {
                    any = true;
                    var f = field;
                    tags.Items.Add(Lazy("\uE8EC", f.Name, "The values of " + f.Name + ".",
                        node =>
                        {
                            foreach (var o in project.Fields.OrderedChoices(f.Name))
                            {
                                // One Grid.Count per value, with Equals on that value. For example
                                // 1234 matching documents formats as "1,234", giving a header like
                                // "Red  ·  1,234"; a multi-choice field adds " — tagged with it".
                                var count = project.Grid.Count(new FilterCondition(
                                    GridColumn.Field(f.Name), FilterOp.Equals, o)).ToString("N0")
                                    + (f.Type == FieldType.MultiChoice
                                        ? " — tagged with it" : "");
                                // The FieldValueNode tag is what ExplorerOpen passes to
                                // ApplyBrowserPick to filter on this value.
                                node.Items.Add(Node(CodingLayoutEditor.TypeGlyph(f.Type),
                                    o + "  ·  " + count, null,
                                    tip: "Show the documents with this value.",
                                    tag: new FieldValueNode(f.Name, o, o)));
                            }
                        }));
                }
                // A placeholder stands in when no field qualifies, so the Tags root is never
                // empty.
                if (!any)
                    tags.Items.Add(Empty("No tag fields yet",
                        "Choice and yes/no fields show here with how many documents have each value."));
                ExplorerTree.Items.Add(tags);
                break;
            }
            case ExplorerView.Searches:
                // Kept in a field so SavedSearchesChanged can clear and refill the same root later
                // with the same logic.
                _savedSearchesFill = savedSearchesNode =>
                {
                    savedSearchesNode.Items.Clear();
                    var all = project.SavedSearches.All;
                    var folders = project.SavedSearches.Folders;
                    // Folders first, each holding its own folders and searches.
                    FillSavedSearches(savedSearchesNode, project);
                };
                // A folder node with a null id marks the root; ExplorerMenu uses that null to make
                // new searches at the top level and to offer no Move.
                var root = Node("\uE721", "Saved searches", null, tag: new SavedSearchFolderNode(null),
                    tip: "Searches kept in the workspace. Click one to show its documents. " +
                         "Right-click to make a new one.");
                root.IsExpanded = true;
                // Unlike the tag fields, the saved-search tree is filled at once rather than on
                // first expansion.
                _savedSearchesFill(root);
                _savedSearchesNode = root;
                ExplorerTree.Items.Add(root);
                break;
            default:
            {
                // The FoldersRoot tag makes ExplorerOpen show the plain list with the filter
                // cleared.
                var all = Node("\uE8B7", "All documents",
                    project.Grid.Count(null, false),
                    tag: new FoldersRoot(),
                    tip: "Every document in the workspace. " +
                         "Right-click to make a folder; " +
                         "click a folder to show its documents.");
                all.IsExpanded = true;
                FillFolders(all);
                _foldersNode = all;
                ExplorerTree.Items.Add(all);
                // Opens the "Views" page through the generic ExplorerPage case; it is not in
                // _explorerKinds, so RailExplorerOpen passes it on.
                ExplorerTree.Items.Add(Node("\uE8EC", "Column sets", null, tag: new ExplorerPage("Views"),
                    tip: "Which columns the document list shows (in Workspace settings)."));
                break;
            }
        }
        NameTreeItems(ExplorerTree);
        _explorerChanging = false;
    }

    /// <summary>Off the documents rail, the explorer lists the rail object's own kinds, each a branch of its
    /// items; on the documents rail (or a rail with no kinds) it keeps its folder, tag and search views.</summary>
    private bool BuildRailExplorer()
    {
        // Returning false hands the tree back to BuildExplorer's own views.
        if (_rail == RailObject.Documents) return false;
        // The received productions have their own groups: everything, by party and by status.
        if (_rail == RailObject.Received)
        {
            BuildReceivedExplorer();
            return true;
        }
        // Only kinds whose page belongs to the current rail; when there are none, the normal views
        // are shown instead.
        var kinds = ExplorerKinds.Where(k => RailFor(k.Page) == _rail).ToList();
        if (kinds.Count == 0) return false;
        foreach (var kind in kinds)
        {
            // Each branch fills from FillKind on first expansion, and its ExplorerPage tag lets a
            // click open the kind's page.
            var branch = Lazy(PageGlyph(kind.Page), TitleCase(kind.Many), "Each of the " + kind.Many + ". Click one to open it.",
                node => FillKind(node, kind), new ExplorerPage(kind.Page));
            // Keyed by page, so the open and refresh paths can find this exact branch again.
            _explorerKinds[kind.Page] = branch;
            ExplorerTree.Items.Add(branch);
        }
        return true;
    }

    /// <summary>A rail kind's branch opens its page and shows its items; anything else is left to the explorer.</summary>
    private bool RailExplorerOpen(TreeViewItem item)
    {
        // Matches only the very item registered for the key. Other ExplorerPage nodes, and nodes
        // from an older tree, fall through to ExplorerOpen's switch.
        if (item.Tag is not ExplorerPage page || !_explorerKinds.TryGetValue(page.Key, out var branch) || !ReferenceEquals(branch, item))
            return false;
        ShowPage(page.Key);
        // Expanding runs the Lazy fill the first time, so opening the page also lists its items.
        item.IsExpanded = true;
        return true;
    }

    /// <summary>The workspace's folders under the All documents node, each with its own folders and how many documents it holds.</summary>
    private void FillFolders(TreeViewItem root)
    {
        // Folders and counts are read once; the recursion only filters this list in memory.
        var folders = _project!.Folders.All();
        var counts = _project.Folders.Counts();
        // Adds the children of parentId, sorted by name (case-insensitive, current culture),
        // recursing into each before attaching it. It starts from null, so a folder whose parent
        // chain never reaches the top is never shown.
        void Add(ItemsControl parent, long? parentId)
        {
            foreach (var folder in folders.Where(f => f.ParentId == parentId).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var node = Node("\uE8B7", folder.Name, counts.GetValueOrDefault(folder.Id), folder,
                    "Click to show the documents in this folder; right-click for more.");
                Add(node, folder.Id);
                parent.Items.Add(node);
            }
        }
        Add(root, null);
    }

    /// <summary>A transcript's own lines on its explorer menu.</summary>
    private void TranscriptMenu(ContextMenu menu, TreeViewItem item)
    {
        // Adds nothing for other items, so the caller can call it for every node.
        if (item.Tag is not TranscriptNode transcript) return;
        menu.Items.Add(Pages.Ui.MenuItem("Show all transcripts", () => ShowPage(TranscriptsKey), "The list of transcripts."));
        menu.Items.Add(Pages.Ui.MenuItem("Open at the start", () => OpenTranscript(transcript.Id), "Read it from the first page."));
    }

    /// <summary>The find box's text as a filter: every word (or "quoted phrase") must appear in one of the
    /// list's columns. No words is no filter.</summary>
    private static FilterNode? ParseFind(string text, IReadOnlyList<ColumnInfo> columns, out IReadOnlyList<string> terms, out string? error)
    {
        error = null;
        terms = [];
        // An odd number of quote marks means an unclosed phrase. For example, `"red car` has one
        // quote and gives this error, with no terms.
        if (text.Count(c => c == '"') % 2 == 1)
        {
            error = "A quote is left open. Close it with another \".";
            return null;
        }
        // Group 1 is a quoted phrase without its quotes; group 2 is any run of non-spaces. `smith
        // "board minutes"` gives the terms smith and board minutes, and `""` gives an empty term
        // that is dropped.
        terms = System.Text.RegularExpressions.Regex.Matches(text, "\"([^\"]*)\"|(\\S+)")
            .Select(m => (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim())
            .Where(t => t.Length > 0).ToList();
        if (terms.Count == 0) return null;
        // Each term becomes an Any group of Contains conditions, one per column. With 2 terms and
        // 3 columns that is 2 groups of 3; a lone term is returned unwrapped.
        var each = terms.Select(t => (FilterNode)new FilterGroup(
            columns.Select(c => (FilterNode)new FilterCondition(c.Column, FilterOp.Contains, t)).ToList(), Any: true)).ToList();
        return each.Count == 1 ? each[0] : new FilterGroup(each);
    }

    /// <summary>
    /// The count, when given, is drawn by TreeHeader beside the text; null shows none.
    /// </summary>
    private TreeViewItem Node(string glyph, string text, long? count, object? tag, string? tip) =>
        new()
        {
            Header = TreeHeader(glyph, text, count),
            Tag = tag,
            ToolTip = tip
        };

    /// <summary>
    /// A branch that fills itself the first time it's opened — tag values for
    /// thousands of fields cost time that's better spent on demand.
    /// </summary>
    private TreeViewItem Lazy(string glyph, string text, string tip,
        Action<TreeViewItem> fill, object? tag = null)
    {
        var node = Node(glyph, text, null, tag, tip);
        // A header-less dummy child makes the expander arrow appear before any real children
        // exist; SavedSearchesChanged recognises exactly this shape as not yet opened.
        node.Items.Add(new TreeViewItem());
        var filled = false;
        node.Expanded += (_, e) =>
        {
            // Expanded bubbles up from child items, so only this node's own expansion may fill it,
            // and only once. Collapsing and reopening keeps what was filled.
            if (filled || !ReferenceEquals(e.OriginalSource, node))
                return;
            filled = true;
            // Cleared while we rebuild it, so the rebuild's own clearing and
            // expanding don't open a tab.
            var was = _explorerChanging;
            // The old value is restored rather than cleared, so a fill inside a wider rebuild
            // doesn't lower the flag too early.
            _explorerChanging = true;
            node.Items.Clear();
            try
            {
                fill(node);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException
                or InvalidOperationException)
            {
                node.Items.Add(Empty("This couldn't be read", ex.Message));
            }
            NameTreeItems(node);
            _explorerChanging = was;
        };
        return node;
    }

    private void FillKind(TreeViewItem node, SetKind kind)
    {
        // Items are read fresh from the store each fill and sorted by name; an item's status, if
        // not empty, becomes its tooltip.
        var items = new ItemStore(_project!).All(kind.Key);
        foreach (var item in items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var status = item["status"];
            node.Items.Add(Node(PageGlyph(kind.Page), item.Name, null,
                tag: new ExplorerKindItem(kind, item.Id),
                tip: status.Length > 0 ? status : null));
        }
        // A kind with no EmptyText gets a placeholder with an empty second line.
        if (items.Count == 0)
            node.Items.Add(Empty("No " + kind.Many + " yet", kind.EmptyText ?? ""));
    }

    /// <summary>
    /// The saved-search catalogue changed: refresh the explorer branch, and the
    /// Saved searches tab if one is open and showing it.
    /// </summary>
    private void SavedSearchesChanged()
    {
        if (_project is null)
            return;
        if (_savedSearchesNode is not null && _savedSearchesFill is not null)
        {
            var node = _savedSearchesNode;
            // A node still holding only the header-less placeholder has not been opened and is
            // left for its own fill.
            var idle = node.Items.Count == 1 && node.Items[0] is TreeViewItem { Header: null };
            if (!idle)
            {
                // Same guard as Lazy: the refill's clearing must not be taken as a user selection.
                var was = _explorerChanging;
                _explorerChanging = true;
                node.Items.Clear();
                try
                {
                    _savedSearchesFill(node);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException
                    or InvalidOperationException)
                {
                    node.Items.Add(Empty("This couldn't be read", ex.Message));
                }
                NameTreeItems(node);
                _explorerChanging = was;
            }
        }
        // Only a page tab (not an item tab) for SavedSearches is rebuilt, and only when the page
        // still exists.
        var tab = PageTabs.FirstOrDefault(t => t.Tag is TabInfo { IsItem: false, PageKey: "SavedSearches" });
        if (tab is not null && PageByKey("SavedSearches") is { } page)
            tab.Content = BuildPage(page);
    }

    private void RefreshExplorerKind(string pageKey)
    {
        // Skips kinds not in this tree, collapsed branches and the no-project case.
        if (!_explorerKinds.TryGetValue(pageKey, out var node) || !node.IsExpanded || _project is null)
            return;
        // The key came from _explorerKinds, which was built from ExplorerKinds, so First finds it.
        var kind = ExplorerKinds.First(k => k.Page == pageKey);
        var was = _explorerChanging;
        _explorerChanging = true;
        node.Items.Clear();
        FillKind(node, kind);
        NameTreeItems(node);
        _explorerChanging = was;
    }

    private void ExplorerTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Ignores selections made during rebuilds, without a project, and anything that is not a
        // tree item.
        if (_explorerChanging || _project is null || e.NewValue is not TreeViewItem item)
            return;
        ExplorerOpen(item);
    }

    private async void ExplorerOpen(TreeViewItem item)
    {
        // Rail branches are tried first, so they open their page and expand instead of reaching
        // the generic ExplorerPage case.
        if (RailExplorerOpen(item))
            return;
        switch (item.Tag)
        {
            // The string "all" and FoldersRoot both mean every document: folder cleared, Docs page
            // shown, filter removed.
            case "all" or FoldersRoot:
                // "Every document": back to the plain list, no filter.
                _currentFolderId = null;
                ShowPage(Docs);
                ClearFilter_Click(this, new RoutedEventArgs());
                break;
            case WorkspaceFolder folder:
                await OpenFolder(folder);
                break;
            // Folder picks and tag-value picks both become filters in ApplyBrowserPick, after the
            // Docs page is shown.
            case DocumentFolder folder:
                ShowPage(Docs);
                await ApplyBrowserPick(item.Tag);
                break;
            case FieldValueNode value:
                ShowPage(Docs);
                await ApplyBrowserPick(item.Tag);
                break;
            case SavedSearch search:
                ShowPage(Docs);
                await UseSavedSearch(search, SavedSearchAction.Show);
                break;
            case TranscriptNode transcript:
                OpenTranscript(transcript.Id);
                break;
            case ReceivedPick pick:
                ShowReceivedPick(pick);
                break;
            case ExplorerPage page:
                ShowPage(page.Key);
                break;
            case ExplorerKindItem it:
                {
                    // The item is read again by id. If it has gone from the store, the branch is
                    // refilled so the stale entry drops out.
                    var set = new ItemStore(_project!).Get(it.Id);
                    if (set is not null)
                    {
                        ShowPage(it.Kind.Page);
                        OpenKindItem(it.Kind, set);
                    }
                    else
                    {
                        RefreshExplorerKind(it.Kind.Page);
                    }

                    break;
                }
        }
    }

    private ContextMenu ExplorerMenu(TreeViewItem item)
    {
        var menu = new ContextMenu();
        // Every menu starts with Open and any transcript entries; the folder cases below clear
        // these and build their own.
        menu.Items.Add(Pages.Ui.MenuItem("Open", () => ExplorerOpen(item), "Show it."));
        TranscriptMenu(menu, item);
        switch (item.Tag)
        {
            case ExplorerPage page:
            {
                var kind = ExplorerKinds.FirstOrDefault(k => k.Page == page.Key);
                if (kind is not null)
                {
                    // Rail kind branches get New and Refresh for that kind; other ExplorerPage
                    // nodes get only the common entries.
                    menu.Items.Add(Pages.Ui.MenuItem("New " + kind.One.ToLower(),
                        () => NewKindItem(kind), "Make a new " + kind.One.ToLower() + "."));
                    menu.Items.Add(Pages.Ui.MenuItem("Refresh", () => RefreshKindNode(item, kind),
                        "Read the list again."));
                }
                break;
            }
            case ExplorerKindItem item2:
                menu.Items.Add(Pages.Ui.MenuItem("Edit", () => OpenKindItem(item2.Kind,
                    new ItemStore(_project!).Get(item2.Id)!), "Open it ready to change."));
                break;
            case SavedSearch search:
                menu.Items.Add(Pages.Ui.MenuItem("Export these documents",
                    () => _ = UseSavedSearch(search, SavedSearchAction.Export),
                    "Export the documents the filter finds."));
                menu.Items.Add(Pages.Ui.MenuItem("Change a field on them",
                    () => _ = UseSavedSearch(search, SavedSearchAction.BatchUpdate),
                    "Change a field on the documents the filter finds."));
                menu.Items.Add(new Separator());
                AddSavedSearchMenu(menu, search);
                menu.Items.Add(new Separator());
                menu.Items.Add(Pages.Ui.MenuItem("New saved search…", () => _ = NewSavedSearchIn(search.FolderId), "Make a new saved search in the same folder as this one."));
                break;
            case SavedSearchFolderNode folder:
                // Search folders have nothing to open, so the common entries are removed.
                menu.Items.Clear();
                menu.Items.Add(Pages.Ui.MenuItem("New saved search…", () => _ = NewSavedSearchIn(folder.Id),
                    folder.Id is null ? "Make a new saved search." : "Make a new saved search in this folder."));
                AddSearchFolderMenu(menu, folder.Id);
                // Move is inserted before the last entry AddSearchFolderMenu added. Its callback
                // moves the folder, logs it to History and refreshes the tree. The root, with a
                // null id, gets no Move.
                if (folder.Id is { } moveFolderId && _project?.SavedSearches.GetFolder(moveFolderId) is { } moveFolder)
                    menu.Items.Insert(menu.Items.Count - 1,
                        SearchMoveMenu(moveFolder.ParentId, moveFolder.Id, parent => { _project.SavedSearches.MoveFolder(moveFolderId, parent); _project.History.Add("Moved the saved search folder", moveFolder.Name); SavedSearchesChanged(); }, "Put the folder, and everything in it, somewhere else."));
                break;
            // The root can't be opened, so only a real folder gets Open back before the folder
            // entries.
            case FoldersRoot or WorkspaceFolder:
                menu.Items.Clear();
                // Only a folder can be opened; the root is not one.
                if (item.Tag is WorkspaceFolder)
                    menu.Items.Add(Pages.Ui.MenuItem("Open", () => ExplorerOpen(item), "Show the documents in this folder."));
                AddFolderMenu(menu, item);
                break;
        }
        // Kind items and items without an ItemsControl parent get no whole-tree Refresh.
        if (item.Parent is ItemsControl && item.Tag is not ExplorerKindItem)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Pages.Ui.MenuItem("Refresh the explorer", BuildExplorer, "Read the whole tree again."));
        }
        return menu;
    }

    /// <summary>
    /// Maps a picked node to a filter and a status label; any other tag, or no project, changes
    /// nothing.
    /// </summary>
    private async Task ApplyBrowserPick(object? tag)
    {
        if (_project is null)
            return;
        // A tag value of null filters on IsBlank; otherwise Equals on the codec's text form. The
        // label reads like "Color: Red".
        var (pick, label) = tag switch
        {
            DocumentFolder folder => (DocumentFolders.FilterFor(_project, folder), folder.Name),
            FieldValueNode { Value: null } value => (new FilterCondition(
                GridColumn.Field(value.Field), FilterOp.IsBlank, null) as FilterNode,
                value.Field + ": " + value.Label),
            FieldValueNode value => (new FilterCondition(
                GridColumn.Field(value.Field), FilterOp.Equals, ValueCodec.Text(value.Value)) as FilterNode,
                value.Field + ": " + value.Label),
            _ => (null, "")
        };
        if (pick is null)
            return;
        // The previous filter is remembered before it is replaced. Families are turned off, and
        // the status is only written when Resort reports success, e.g. "57 documents in Color:
        // Red".
        RememberFilter();
        _filter = pick;
        _includeFamilies = false;
        if (await Resort(_sort, "Filtering…"))
            StatusText.Text = $"{_rows!.Count:N0} documents in {label}";
    }

    private void UpdateProperties()
    {
        // Nothing is built while the pane is hidden.
        if (PropertiesPane.Visibility != Visibility.Visible || _project is null)
            return;
        var tag = ActiveTab?.Tag as TabInfo;
        if (tag is not null && tag.PageKey != Docs)
        {
            var page = PageByKey(tag.PageKey);
            if (tag.PageKey == "Review")
            {
                PropertiesHost.Content = PropertiesText("Review",
                    "The coding layout beside the viewer shows this document's tags. " +
                    "Alt+Page Down moves to the next document; Esc closes the Review tab.");
                return;
            }
            // Item tabs show their own title, falling back to the page title, then to empty text.
            var sub = tag.IsItem ? tag.Title ?? page?.Title ?? "" : page?.Title ?? "";
            // The properties: the whole set's own record, through the kind's columns.
            var kind = SetKinds.All.FirstOrDefault(k => k.Page == tag.PageKey);
            var lines = new List<(string Name, string Value)>();
            // Record lines are shown only for an item tab whose id parses as a number and still
            // exists in the store: the kind, one line per column heading, and the last change.
            if (tag.IsItem && kind is not null && long.TryParse(tag.Id, out var setId)
                && new ItemStore(_project).Get(setId) is { } set)
            {
                lines.Add(("Kind", kind.One));
                foreach (var (name, heading) in kind.Columns)
                    lines.Add((heading, ListCellText(kind, set, name)));
                lines.Add(("Last changed", When(set.Modified)));
            }
            var tip = page?.Tip ?? "";
            // A tip of the form "No … yet. rest" keeps only the rest; the 6 skips " yet. ". For
            // example "No holds yet. Holds keep…" becomes "Holds keep…".
            if (tip.StartsWith("No "))
            {
                var split = tip.IndexOf(" yet. ", StringComparison.Ordinal);
                if (split > 0)
                    tip = tip[(split + 6)..];
            }
            PropertiesHost.Content = PropertiesText(sub, tip, lines);
            return;
        }
        // The Docs tab, or no active tab, shows the selected document instead.
        ShowDocumentProperties();
    }

    private void ShowDocumentProperties()
    {
        // Created once, so the OpenReview handler is attached only once however often the pane
        // refreshes.
        if (_propsSummary is null)
        {
            _propsSummary = new DocumentSummary();
            // Review opens on the document already selected — one click.
            _propsSummary.OpenReview += (_, _) =>
            {
                // With no selection SelectedIndex is -1, so Review starts at the first row.
                if (_project is { } && _rows is { Count: > 0 and var n })
                    EnterReview(Math.Max(0, DocGrid.SelectedIndex));
            };
        }
        var host = DocumentPropertiesHost(_propsSummary);
        // Content is set only when it differs, so the same host isn't replaced on every refresh.
        if (!ReferenceEquals(PropertiesHost.Content, host))
            PropertiesHost.Content = host;
        var doc = (DocGrid.SelectedItem as RowView)?.Row;
        // Facts are null when no row is selected; PageCount is narrowed to int for the summary.
        _propsSummary.Show(doc is null ? null : new DocumentSummary.Facts(
            doc.DocId, doc.BegBates, doc.EndBates, (int)doc.PageCount), DocGrid.SelectedIndex, _rows?.Count ?? 0);

        ShowDocumentLinks(doc?.RowId, doc?.DocId);
    }

    /// <summary>
    /// The properties pane's overview — one section's own text, for sections
    /// that have no record of their own.
    /// </summary>
    private static FrameworkElement PropertiesText(string title, string text,
        IReadOnlyList<(string Name, string Value)>? lines = null)
    {
        // A bold title, optional muted text, then name/value pairs, where an empty value shows as
        // a dash; all of it scrolls when tall.
        var panel = new StackPanel { Margin = new Thickness(12, 6, 12, 12) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Pages.Ui.Brush("TextStrong"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        if (text.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Pages.Ui.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
        foreach (var (name, value) in lines ?? [])
        {
            panel.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = Pages.Ui.Muted,
                FontSize = 11.5,
                Margin = new Thickness(0, 6, 0, 1)
            });
            panel.Children.Add(new TextBlock
            {
                Text = value.Length > 0 ? value : "—",
                Foreground = Pages.Ui.Brush("TextStrong"),
                TextWrapping = TextWrapping.Wrap
            });
        }
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        };
    }

    /// <summary>
    /// RedactionSets is always hidden. Processing pages hide unless ProcessingShown is set, and the
    /// privilege log unless PrivilegeLogShown is set; &amp;&amp; binds before ||.
    /// </summary>
    private static bool PageHidden(string key) =>
        key == "RedactionSets"
        || !ProcessingShown && ProcessingPages.Contains(key)
        || !PrivilegeLogShown && key == PrivilegeLogKey;

    private void ApplyFeatureSwitches()
    {
        HomeProcessButton.Visibility = ProcessingShown ? Visibility.Visible : Visibility.Collapsed;
        ProcessTab.Visibility = ProcessingShown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FocusFind()
    {
        if (_project is null)
            return;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        FindHint.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The clear button stays visible while a find filter is active, even after the box is
        // emptied by hand.
        FindClear.Visibility = FindBox.Text.Length == 0 && !_quick.ContainsKey(FindKey)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter applies the text. Escape empties the box, drops the find and gives focus back
            // to the grid.
            e.Handled = true;
            await ApplyFind(FindBox.Text);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            FindBox.Text = "";
            await ApplyFind("");
            DocGrid.Focus();
        }
    }

    private async void FindClear_Click(object sender, RoutedEventArgs e)
    {
        FindBox.Text = "";
        await ApplyFind("");
    }

    private async Task ApplyFind(string text)
    {
        if (_project is null)
            return;
        // A parse error shows in the status bar and leaves the current filter untouched.
        var node = ParseFind(text, ColumnInfos, out var terms, out var error);
        if (error is not null)
        {
            StatusText.Text = error;
            return;
        }
        RememberFilter();
        // Empty text removes the find entry; otherwise it replaces any earlier one under FindKey.
        if (node is null)
            _quick.Remove(FindKey);
        else
            _quick[FindKey] = node;
        FindTerms = terms;
        _findText = text.Trim();
        // Finding turns the filter on, or the search would be filed away.
        _filterOff = false;
        FilterOnCheck.IsChecked = true;
        if (await Resort(_sort, node is null ? "Clearing the find…" : "Finding…"))
        {
            // The grid's selection didn't change when only the predicate did, so
            // repaint by hand — a selected row was left showing the old search's
            // highlighting otherwise.
            DocGrid.Items.Refresh();
            StatusText.Text = node is null
                ? "Showing every document"
                : $"{_rows!.Count:N0} documents have {text.Trim()}";
        }
        // Called with nulls to update the hint and clear button, since _quick may have changed
        // while the text did not.
        FindBox_TextChanged(null, null);
    }
}
