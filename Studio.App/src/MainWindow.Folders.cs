/*
 * Holds the main window's workspace folder actions and the document grid's right-click menus.
 * Folder menu items ask for a name or a destination, then hand a delegate to RunFolderChange.
 * RunFolderChange runs it against _project.Folders, turns the expected exception types into a
 * Problem dialog, and calls FoldersChanged and UpdateUndo. It resorts the grid only when asked to
 * and a folder or group filter is in view. Every change to the on-screen filter first goes through
 * RememberFilter, which pushes a FilterState onto _filterHistory so that RestoreFilter can later
 * return to it. Menu items whose action is null are built disabled, and their tooltip gives the
 * reason.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Studio.App.Pages;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Qc;
using Studio.Relativity;
using Studio.Search;
using Microsoft.Win32;

namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    /// <summary>
    /// Shows a folder's documents in place of the current filter rather than narrowing it, and
    /// turns off family expansion.
    /// </summary>
    private async Task OpenFolder(WorkspaceFolder folder)
    {
        if (_project is null) return;
        _currentFolderId = folder.Id;
        ShowPage(Docs);
        // Must run before _filter is replaced on the next line, so the history keeps the filter
        // that was on screen rather than the folder filter.
        RememberFilter();
        _filter = _project.Folders.Filter(folder.Id);
        _includeFamilies = false;
        // The status is written only when Resort returns true, for example "12 documents in
        // Mail/Sent".
        if (await Resort(_sort, "Showing the folder…")) StatusText.Text = FilterText.Count(_rows.Count, "document") + " in " + _project.Folders.PathOf(folder.Id);
    }

    /// <summary>The folder picker changed something in the workspace; bring the other panels along.</summary>
    internal void RefreshFoldersFromPicker() => FoldersChanged();

    // The folder menu — right-clicking a row in the explorer.
    private void AddFolderMenu(ContextMenu menu, TreeViewItem item)
    {
        if (_project is null) return;
        // A tree row whose Tag isn't a WorkspaceFolder stands for the workspace top, so parentId
        // is null and new folders and moves go to the top level.
        var folder = item.Tag as WorkspaceFolder;
        var parentId = folder?.Id;
        var where = folder is null ? "at the top of the workspace" : "inside “" + folder.Name + "”";

        menu.Items.Add(Studio.App.Pages.Ui.MenuItem("New folder…", () => NewFolder(parentId), "Make a folder " + where + "."));
        // Rename, move and delete are offered only for a real folder, never for the top.
        if (folder is not null)
        {
            menu.Items.Add(Studio.App.Pages.Ui.MenuItem("Rename…", () => RenameFolder(folder), "Give the folder a new name."));
            menu.Items.Add(Studio.App.Pages.Ui.MenuItem("Move to…", () => MoveFolder(folder), "Put the folder inside another folder."));
            menu.Items.Add(Studio.App.Pages.Ui.MenuItem("Delete…", () => DeleteFolder(folder), "Delete the folder. Its documents move up a level; none are deleted."));
        }

        menu.Items.Add(new Separator());
        // Sets _currentFolderId to the clicked folder (null for the top) before StartImport is
        // called, and leaves it set afterwards.
        menu.Items.Add(Studio.App.Pages.Ui.MenuItem("Bring in a load file here…", () => { _currentFolderId = parentId; StartImport(null); }, "Bring in documents and put them " + where + "."));

        // Taken once when the menu opens. With nothing picked, the item still shows, does nothing
        // and tells the user what to do first.
        var picked = DocumentsToMove();
        menu.Items.Add(Studio.App.Pages.Ui.MenuItem(
            picked.Count == 0 ? "Move the selected documents here" : "Move " + FilterText.Count(picked.Count, "document") + " here",
            picked.Count == 0 ? () => { } : () => MoveDocumentsTo(picked, parentId),
            picked.Count == 0 ? "Check or select documents in the grid first." : "Put the " + (_checked.Count > 0 ? "checked" : "selected") + " documents " + where + "."));

        // Make folders for the whole workspace from where each file came from.
        if (folder is null && DocumentFolders.Build(_project).Count > 0)
            menu.Items.Add(Studio.App.Pages.Ui.MenuItem("Make folders from file paths", MakeFoldersFromPaths,
                "Make folders from where each document's file came from, and put the documents in them. Documents already in a folder stay put."));
    }

    /// <summary>The documents a folder action deals with: the checked ones, or else the highlighted rows.</summary>
    private List<long> DocumentsToMove()
    {
        // Checked rows win over the highlighted ones, even when both exist. The spread copies them
        // into a new list.
        if (_checked.Count > 0) return [.. _checked];
        // OfType skips any selected item that isn't a RowView.
        return [.. DocGrid.SelectedItems.OfType<RowView>().Select(r => r.Row.RowId)];
    }

    private void NewFolder(long? parentId)
    {
        if (_project is null) return;
        // FolderNameProblem is the dialog's check, so a name that clashes with a sibling under
        // parentId is reported there.
        var name = IdDialog.Ask(this, "New folder", (parentId is { } id ? "Inside “" + _project.Folders.PathOf(id) + "”." : "At the top of the workspace."),
            "", "Make", n => FolderNameProblem(n, parentId), multiLine: false);
        // A null name ends the action with no change.
        if (name is null) return;
        RunFolderChange(() => _project.Folders.Create(name, parentId), "Made the folder " + name + ".");
    }

    private void RenameFolder(WorkspaceFolder folder)
    {
        // Passing folder.Id as self keeps the folder's own name from counting as a clash, so
        // "Mail" can be renamed "mail".
        var name = IdDialog.Ask(this, "Rename folder", "New name for “" + folder.Name + "”.", folder.Name, "Rename",
            n => FolderNameProblem(n, folder.ParentId, folder.Id), multiLine: false);
        if (name is null) return;
        // The null-forgiving _project relies on the menu only being built while a project is open.
        RunFolderChange(() => _project!.Folders.Rename(folder.Id, name), "Renamed the folder.");
    }

    private void MoveFolder(WorkspaceFolder folder)
    {
        if (_project is null) return;
        var to = FolderPicker.Pick(this, _project, "Move folder", "Where should “" + folder.Name + "” go?", folder.ParentId, folder.Id);
        if (to is null) return;
        RunFolderChange(() => _project.Folders.Move(folder.Id, to.Id), "Moved the folder.");
    }

    private void DeleteFolder(WorkspaceFolder folder)
    {
        if (_project is null) return;
        // A folder missing from Counts() counts as 0 documents, which chooses the shorter warning.
        var docs = _project.Folders.Counts().GetValueOrDefault(folder.Id);
        // The parent's name is looked up so the warning says where the documents end up.
        var where = folder.ParentId is { } p ? "“" + _project.Folders.Get(p)?.Name + "”" : "the top of the workspace";
        var warn = docs == 0 ? "The folder and any folders inside it are deleted. Undo puts them back."
            : $"Its {FilterText.Count(docs, "document")} move up to {where}. No documents are deleted, and Undo puts the folder back.";
        // Any answer other than the primary Delete button cancels.
        if (IdDialog.Show(this, IdDialogKind.Question, "Delete the folder “" + folder.Name + "”?", warn, "Delete", null, "Cancel") != IdDialogChoice.Primary) return;

        // If the folder being deleted is the current one, the current folder moves to its parent
        // first.
        if (_currentFolderId == folder.Id) _currentFolderId = folder.ParentId;
        RunFolderChange(() => _project!.Folders.Delete(folder.Id), "Deleted the folder.");
    }

    private void MoveDocumentsTo(IReadOnlyCollection<long> rows, long? folderId)
    {
        if (_project is null || rows.Count == 0) return;
        var where = folderId is { } id ? _project.Folders.PathOf(id) : "the top of the workspace";
        // refreshGrid is set because moving documents changes which rows a folder filter shows.
        RunFolderChange(() => _project.Folders.MoveDocuments(rows, folderId), $"Moved {FilterText.Count(rows.Count, "document")} to {where}.", refreshGrid: true);
    }

    private void MoveToFolder_Click() => MoveToFolder(DocumentsToMove());

    private void MoveToFolder(IReadOnlyCollection<long> rows)
    {
        if (_project is null || rows.Count == 0) return;
        // The picker starts at the current folder.
        var to = FolderPicker.Pick(this, _project, "Move to folder", "Where should the " + FilterText.Count(rows.Count, "document") + " go?", _currentFolderId);
        if (to is not null) MoveDocumentsTo(rows, to.Id);
    }

    private void MakeFoldersFromPaths()
    {
        if (_project is null) return;
        long placed = 0;
        // change() runs synchronously inside RunFolderChange before its first await, so placed
        // already holds the count when the next line reads it. A null done leaves the status to
        // this method.
        RunFolderChange(() => placed = _project.Folders.MakeFromPaths(), null, refreshGrid: true);
        StatusText.Text = placed == 0 ? "Every document with a path is already in a folder."
            : "Put " + FilterText.Count(placed, "document") + " in folders made from their file paths.";
    }

    /// <summary>A folder name that can be used there, or why not.</summary>
    private string? FolderNameProblem(string name, long? parentId, long? self = null)
    {
        // Trimmed first, so a name of only spaces counts as empty.
        name = name.Trim();
        if (name.Length == 0) return "Type a name for the folder.";
        // Backslash and forward slash are both refused.
        if (name.Contains('\\') || name.Contains('/')) return "A folder name can't have \\ or / in it.";
        // Siblings are matched by ParentId, where null equals null for top-level folders, and
        // compared case-insensitively. self leaves the folder being renamed out of the check.
        return _project!.Folders.All().Any(f => f.ParentId == parentId && f.Id != self && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ? "There's already a folder with that name there." : null;
    }

    /// <summary>Change the workspace's folders, then bring the panel, the columns and the undo line along.</summary>
    private async void RunFolderChange(Action change, string? done, bool refreshGrid = false)
    {
        // Only the four listed exception types are caught. On any of them, the Problem dialog
        // shows and nothing is refreshed.
        try { change(); }
        catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "That couldn't be done", ex.Message);
            return;
        }
        FoldersChanged();
        UpdateUndo();
        // Resorts only when the caller asked for it and the filter is a FolderFilter or
        // FilterGroup, since other filters don't depend on folder membership.
        if (refreshGrid && _filter is FolderFilter or FilterGroup) await Resort(_sort, "Updating the list…");
        // Written after the resort, so it isn't replaced by Resort's progress text.
        if (done is not null) StatusText.Text = done;
    }

    /// <summary>Remember the filter on screen before it changes, so a narrowing can be undone.</summary>
    private void RememberFilter()
    {
        _filterOff = false;
        // The quick-filter dictionaries are copied, so later edits to _quick and _quickText don't
        // change the saved state.
        var state = new FilterState(_filter, _includeFamilies, new Dictionary<string, FilterNode?>(_quick, StringComparer.OrdinalIgnoreCase), new Dictionary<string, string>(_quickText, StringComparer.OrdinalIgnoreCase));
        // A state equal to the newest entry isn't pushed twice in a row.
        if (_filterHistory.Count > 0 && SameFilter(_filterHistory[^1], state)) return;
        _filterHistory.Add(state);
        // Past FilterHistoryDepth, the oldest entry is dropped.
        if (_filterHistory.Count > FilterHistoryDepth) _filterHistory.RemoveAt(0);
    }

    /// <summary>
    /// QuickText is left out of the comparison. Quick filters must match key by key, with equal
    /// nodes.
    /// </summary>
    private static bool SameFilter(FilterState a, FilterState b) =>
        Equals(a.Filter, b.Filter) && a.Families == b.Families && a.Quick.Count == b.Quick.Count
        && a.Quick.All(kv => b.Quick.TryGetValue(kv.Key, out var other) && Equals(other, kv.Value));

    /// <summary>The filter a remembered state puts in place, as a sentence.</summary>
    private static string DescribeState(FilterState s)
    {
        var parts = new List<FilterNode>();
        if (s.Filter is not null) parts.Add(s.Filter);
        parts.AddRange(s.Quick.Values);
        // One part is used as it is, and several are grouped. For example, a folder filter plus
        // one quick filter becomes a group of two.
        var node = parts.Count switch { 0 => null, 1 => parts[0], _ => new FilterGroup(parts, false, false) };
        // Cut to 90 characters for the menu.
        return node is null ? "Every document (no filter)"
            : Shorten(node.Describe() + (s.Families ? ", with their families" : ""), 90);
    }

    /// <summary>Put a filter from the history back on screen.</summary>
    private async Task RestoreFilter(int index)
    {
        var state = _filterHistory[index];
        // Removes the chosen entry and every later one. With five entries, restoring index 2
        // leaves entries 0 and 1.
        _filterHistory.RemoveRange(index, _filterHistory.Count - index);
        _filter = state.Filter;
        _includeFamilies = state.Families;
        _quick.Clear();
        foreach (var kv in state.Quick) _quick[kv.Key] = kv.Value;
        _quickText.Clear();
        foreach (var kv in state.QuickText) _quickText[kv.Key] = kv.Value;
        // The filter row is rebuilt with the columns so its boxes show the restored quick text.
        if (FilterRowToggle.IsChecked == true) BuildColumns();        // the filter row follows the columns in view
        if (await Resort(_sort, "Going back to the earlier filter…")) StatusText.Text = CurrentFilter() is null ? "Showing every document" : $"Back to the earlier filter: {_rows.Count:N0} documents";
    }

    /// <summary>Narrow the table by one more filter.</summary>
    private async Task NarrowFilter(FilterNode node, string status)
    {
        RememberFilter();
        // Each narrowing wraps the old filter. A, then B, gives Group[A,B], and a further C gives
        // Group[Group[A,B],C].
        _filter = _filter is null ? node : new FilterGroup([_filter, node]);
        if (await Resort(_sort, status + "…")) StatusText.Text = $"{status}: {_rows.Count:N0} documents";
    }

    // ---- the grid's own right-click menu ------------------------------------

    private void DocGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Set first, so the default menu never opens, even when this method returns early.
        e.Handled = true;
        if (_project is null || _rows is null) return;

        var at = e.OriginalSource as DependencyObject;
        ContextMenu? menu = null;
        // A header gets the column menu. A cell gets the row menu, and anywhere else gets no menu.
        if (FindUp<DataGridColumnHeader>(at) is { Column: { } column } && InfoFor(column) is { } info)
            menu = HeaderMenu(column, info);
        else if (FindUp<DataGridCell>(at) is { } cell && cell.DataContext is RowView row)
        {
            // Right-clicking a row you haven't selected selects it, so the menu acts on what you can see.
            if (!DocGrid.SelectedItems.Contains(row)) DocGrid.SelectedItem = row;
            // Makes the clicked cell current, so column-based actions use the clicked column.
            DocGrid.CurrentCell = new DataGridCellInfo(row, cell.Column);
            menu = CellMenu(row, cell.Column, InfoFor(cell.Column));
            // Adds the mass-edit items to the end of the cell menu.
            AddMassItems(menu);
        }
        if (menu is null) return;
        menu.PlacementTarget = DocGrid;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Walks up the visual tree, switching to the logical parent for elements that aren't visuals,
    /// such as a Run inside a TextBlock. Returns null when no T is found.
    /// </summary>
    private static T? FindUp<T>(DependencyObject? d) where T : DependencyObject
    { while (d is not null && d is not T) d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d); return d as T; }

    /// <summary>
    /// A column's SortMemberPath holds its position in _columns as text. A non-numeric path, or one
    /// at or past Count, gives null.
    /// </summary>
    private ColumnInfo? InfoFor(DataGridColumn column) =>
        int.TryParse(column.SortMemberPath, out var i) && i < _columns.Count ? _columns[i].Info : null;

    private int IndexOf(DataGridColumn column) =>
        int.TryParse(column.SortMemberPath, out var i) && i < _columns.Count ? i : -1;

    private static MenuItem Item(string header, Action? click, string? glyph = null, string? gesture = null, bool enabled = true, string? tip = null)
    {
        // With no click action the item is disabled, even when enabled is true.
        var item = new MenuItem { Header = header, IsEnabled = enabled && click is not null, InputGestureText = gesture ?? "" };
        if (glyph is not null)
            item.Icon = new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x52, 0x57)) };
        if (tip is not null)
        {
            // The tip is also shown while the item is disabled.
            item.ToolTip = tip;                           // a disabled item has no tip of its own, so the option says why it can't be chosen
            ToolTipService.SetShowOnDisabled(item, true);
        }
        // The handler is wired only when there is an action.
        if (click is not null) item.Click += (_, _) => click();
        return item;
    }

    private static string Shorten(string s, int max = 40)
    {
        // Line breaks are flattened to spaces.
        s = s.Replace("\r", " ").Replace("\n", " ");
        // Longer text is cut to max − 1 characters plus "…". A 50-character value with max 40
        // becomes 39 characters and the ellipsis.
        return s.Length > max ? s[..(max - 1)] + "…" : s;
    }

    private ContextMenu CellMenu(RowView row, DataGridColumn column, ColumnInfo? info)
    {
        var menu = new ContextMenu();
        var index = IndexOf(column);
        // A column not found in _columns has no text and shows as "(blank)".
        var text = index >= 0 ? row.Cells[index] : null;
        var shown = string.IsNullOrEmpty(text) ? "(blank)" : "“" + Shorten(text) + "”";
        var selected = DocGrid.SelectedItems.Count;

        // Filtering on a value.
        if (info is not null)
        {
            menu.Items.Add(Item("Show only " + shown, () => FilterToValue(info, text, keep: true), "\uE71C", null, true, $"Shows only the documents whose {info.Name} is {shown}."));
            menu.Items.Add(Item("Leave out " + shown, () => FilterToValue(info, text, keep: false), "\uE8D8", null, true, $"Hides the documents whose {info.Name} is {shown}."));
        }
        // With no history, the item is disabled and its tip says why.
        menu.Items.Add(Item("Undo last filter", _filterHistory.Count > 0 ? () => RestoreFilter(_filterHistory.Count - 1) : null, "\uE7A7", null, true,
            _filterHistory.Count > 0 ? "Back to: " + DescribeState(_filterHistory[^1]) : "There's no earlier filter yet."));
        menu.Items.Add(Item("Remove all filters", CurrentFilter() is not null ? () => ClearFilter_Click(this, new RoutedEventArgs()) : null, "\uE894", null, true));
        // The submenu appears only when there are two or more entries, and lists the newest first.
        if (_filterHistory.Count > 1)
        {
            var earlier = new MenuItem { Header = "Earlier filters" };
            for (var i = _filterHistory.Count - 1; i >= 0; i--)
            {
                // A fresh copy per pass, so each menu item restores its own index rather than the
                // loop's last value.
                var at = i;
                earlier.Items.Add(Item(DescribeState(_filterHistory[i]), () => RestoreFilter(at)));
            }
            menu.Items.Add(earlier);
        }

        menu.Items.Add(new Separator());
        var copy = new MenuItem { Header = "Copy", Icon = Glyph("\uE8C8") }; // "Copy ▸"
        copy.Items.Add(Item("This value", () => CopyText(text ?? "", "Copied the value.")));
        // The labels switch between "this row" and a count of the selected rows.
        var what = selected == 1 ? "this row" : $"the {selected:N0} selected rows";
        copy.Items.Add(Item("Copy " + what + " (tab-separated, with headings)", () => CopyRows(CopyFormat.Tab, true), null, "Ctrl+C"));
        copy.Items.Add(Item("Copy " + what + " (tab-separated, no headings)", () => CopyRows(CopyFormat.Tab, false)));
        copy.Items.Add(Item("Copy " + what + " as CSV", () => CopyRows(CopyFormat.Csv, true)));
        copy.Items.Add(Item("Copy " + what + " as a Concordance load file", () => CopyRows(CopyFormat.Concordance, true)));
        if (info is not null) copy.Items.Add(Item("Copy " + info.Name + " from " + what, () => CopyColumn(index)));
        menu.Items.Add(copy);

        // Editing a single cell.
        var editable = info is not null && info.CanEdit;
        var locked = info?.Field is { Locked: true };
        // A locked field's reason is shown ahead of the built-in-column reason.
        var why = locked ? info!.Name + " is locked. Unlock it in the Fields panel to change it."
                  : info is null || !editable ? "Built-in columns can't be changed here." : null;
        // Paste is enabled only for an editable column while the clipboard holds text at the
        // moment the menu opens.
        menu.Items.Add(Item(info is null ? "Paste" : "Paste into " + info.Name,
            editable && System.Windows.Clipboard.ContainsText() ? Paste : null, "\uE77F", "Ctrl+V", true,
            why ?? "Pastes the copied values down the column, starting at this row. One value fills every selected row."));
        menu.Items.Add(Item(info is null ? "Clear" : selected == 1 ? "Clear " + info.Name : $"Clear {info.Name} in {selected:N0} rows",
            editable ? ClearCells : null, "\uE75C", "Delete", true, why));

        // The same edits, applied to all the selected rows at once.
        if (info is not null && info.CanEdit)
            menu.Items.Add(Item("Batch update " + info.Name + "…", () => WithColumn(info, () => BatchUpdate_Click(this, new RoutedEventArgs())), "\uE70F"));
        if (info is not null && info.Type != FieldType.Date) // a tally groups distinct text — a date column churns one group per day, so it's hidden there
            menu.Items.Add(Item("Tally " + info.Name + "…", () => WithColumn(info, () => Tally_Click(this, new RoutedEventArgs())), "\uE9D2"));

        menu.Items.Add(new Separator());
        menu.Items.Add(Item(selected == 1 ? "Check this row" : $"Check the {selected:N0} selected rows", () => CheckSelected_Click(this, new RoutedEventArgs()), "\uE73A"));
        menu.Items.Add(Item(selected == 1 ? "Uncheck this row" : $"Uncheck the {selected:N0} selected rows", UncheckSelected, "\uE739"));
        menu.Items.Add(Item("Invert checks", InvertChecks, "\uE8AB", null, true, "Checks the documents shown that aren't checked, and unchecks the ones that are."));
        // The label names the checked documents when any are checked, since DocumentsToMove
        // prefers them.
        menu.Items.Add(Item(_checked.Count > 0 ? $"Move the {_checked.Count:N0} checked documents to a folder…"
            : selected == 1 ? "Move this document to a folder…" : $"Move the {selected:N0} selected documents to a folder…",
            MoveToFolder_Click, "", null, true, "Puts the documents in a workspace folder. Make folders by right-clicking Folders in the explorer."));

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Open in its own window", () => OpenReviewWindow(row), "", null, true,
            "Opens this document in a window of its own, to keep it in view or compare it with others."));
        // Disabled until at least one document is checked.
        menu.Items.Add(Item(_checked.Count == 0 ? "Remove checked documents…" : $"Remove the {_checked.Count:N0} checked documents…",
            _checked.Count > 0 ? RemoveChecked : null, "\uE74D", null, true,
            _checked.Count > 0 ? "Takes them out of this workspace. Their files stay where they are, and Undo puts them back." : "Check the documents to take out of the workspace first."));
        return menu;
    }

    private static TextBlock Glyph(string glyph) => new()
    {
        Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13,
        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x52, 0x57))
    };

    /// <summary>Narrow the filter to rows whose column is — or isn't — this value. An empty value is blank itself.</summary>
    private Task FilterToValue(ColumnInfo info, string? text, bool keep)
    {
        FilterNode? node;
        string? note = null;
        // An empty cell filters on blank or not blank instead of on a value.
        if (string.IsNullOrEmpty(text)) node = new FilterCondition(info.Column, keep ? FilterOp.IsBlank : FilterOp.IsNotBlank, null);
        // A list cell is all of its values run together; match on the first one
        else if (info.Type == FieldType.List)
        {
            // Only the first entry of a list cell is used. "Smith; Jones" filters on Smith.
            var first = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
            node = new FilterCondition(info.Column, keep ? FilterOp.Equals : FilterOp.NotEquals, first);
        }
        else if (!FilterText.TryQuick(info, (keep ? "=" : "<>") + text, out node, out note)) node = null;

        // A value FilterText.TryQuick can't turn into a filter ends here with its note in the
        // status bar, and the filter is unchanged.
        if (node is null)
        {
            StatusText.Text = note ?? "That value can't be used as a filter.";
            return Task.CompletedTask;
        }
        // Goes through NarrowFilter, so the earlier filter can be restored.
        return NarrowFilter(node, keep ? $"Showing {info.Name} = {Shorten(text ?? "(blank)")}" : $"Leaving out {info.Name} = {Shorten(text ?? "(blank)")}");
    }

    /// <summary>Run an action with <see cref="_menuColumn"/> set, so it applies to the clicked column, then put it back.</summary>
    private void WithColumn(ColumnInfo info, Action action)
    {
        // The finally clears _menuColumn even if the action throws, so later toolbar use doesn't
        // act on a stale column.
        _menuColumn = info;
        try { action(); }
        finally { _menuColumn = null; }
    }
}
