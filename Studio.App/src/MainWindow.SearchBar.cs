/*
 * Runs the search bar's scope list and its history of recent searches, the menus for saved
 * searches and their folders, and the switch between editing and read-only as the user's seat
 * changes. The recent list is one newline-joined string in project meta under RecentKey.
 * RecentSearches reads it, and RememberSearch and UpgradeRecentSearches write it. Folder and
 * saved-search edits ask through IdDialog, then go through SearchFolderChange, which refreshes
 * undo, the saved-search views and the status line, and reports known store failures in a dialog.
 * Seat snapshots come from Seats.Changed into OnSeatChanged, which updates the notice bar and
 * reopens the workspace editable or read-only, retrying on a timer while that can't happen yet.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Licensing;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// Puts "All documents" first with a null id, then each saved search labelled by its folder
    /// path and name and sorted case-insensitively. For example, a search "Overdue" in folder path
    /// Clients, North shows as "Clients › North › Overdue". The earlier pick is kept by id, and the
    /// first item is used when that search is gone.
    /// </summary>
    void FillBarScopes()
    {
        // The id is read before ItemsSource is replaced, so the choice can be found again in the
        // new list.
        long? picked = (_barScope.SelectedItem as BarScope)?.Id;
        var items = new List<BarScope> { new(null, "All documents") };
        if (_project is not null)
        {
            var store = _project.SavedSearches;
            items.AddRange(store.All().Select(s => new BarScope(s.Id,
                    s.FolderId is null ? s.Name
                    : string.Join(" › ", store.FolderPath(s.FolderId)) + " › " + s.Name))
                .OrderBy(s => s.Text, StringComparer.OrdinalIgnoreCase));
        }
        _barScope.ItemsSource = items;
        _barScope.SelectedItem = items.FirstOrDefault(i => i.Id == picked) ?? items[0];
    }

    /// <summary>
    /// Does nothing when SyntaxKey already says "One". Otherwise it converts each stored entry with
    /// OldSearches.FromLucene, keeping the entry's own text when that returns null, and then marks
    /// the meta "One" so later calls return at once.
    /// </summary>
    void UpgradeRecentSearches()
    {
        if (_project is null) return;
        try
        {
            string syntax = _project.GetMeta(SyntaxKey);
            if (syntax is "One") return;
            var old = RecentSearches();
            // A list stored as "Standard" needs no conversion and is only marked as converted.
            if (syntax != "Standard" && old.Count > 0)
                _project.SetMeta(RecentKey, string.Join('\n',
                    old.Select(t => OldSearches.FromLucene(t) ?? t)));
            _project.SetMeta(SyntaxKey, "One");
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { /* the list's just quiet */ }
    }

    /// <summary>
    /// Empty entries are dropped and at most RecentCount are kept. With no project or no stored
    /// value, this gives an empty list.
    /// </summary>
    List<string> RecentSearches()
        => (_project?.GetMeta(RecentKey) ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(RecentCount).ToList();

    /// <summary>
    /// Replacing ItemsSource can change the editable combo's text, so the typed text is saved first
    /// and put back afterwards.
    /// </summary>
    void FillBarRecent()
    {
        string typed = _barTerms.Text;
        _barTerms.ItemsSource = RecentSearches();
        _barTerms.Text = typed;
    }

    /// <summary>
    /// An exact ordinal match of terms is removed before the new entry goes in front, and the list
    /// is trimmed to RecentCount. For example, with RecentCount 3 and [a, b, c], remembering "b"
    /// gives [b, a, c] and then "d" gives [d, b, a].
    /// </summary>
    void RememberSearch(string terms)
    {
        if (_project is null) return;
        var recent = RecentSearches();
        recent.RemoveAll(t => t.Equals(terms, StringComparison.Ordinal));
        // Newlines become spaces because entries are stored newline-separated, and one search must
        // stay one entry.
        recent.Insert(0, terms.Replace('\n', ' '));
        _project.SetMeta(RecentKey, string.Join('\n', recent.Take(RecentCount)));
    }

    /// <summary>
    /// With a position, the problem span is selected inside the combo's template text box and
    /// clamped to its text. For example, with text length 10, at 8 and length 5, it selects 2
    /// characters from 8. With at 12, it selects 0 characters at 10.
    /// </summary>
    void ShowBarProblem(string message, int? position = null, int length = 0)
    {
        _barProblem.Text = message;
        _barProblem.Visibility = Visibility.Visible;
        if (position is not int at) return;
        if (_barTerms.Template?.FindName("PART_EditableTextBox", _barTerms) is TextBox box)
        {
            box.Focus();
            box.Select(Math.Min(at, box.Text.Length),
                Math.Max(0, Math.Min(length, box.Text.Length - at)));
        }
    }

    void HideBarProblem() => _barProblem.Visibility = Visibility.Collapsed;

    void ClearSearchBar()
    {
        _barTerms.Text = "";
        HideBarProblem();
        // The filter is cleared only when one is applied.
        if (CurrentFilter() is not null) ClearFilter_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// At the top level (null folderId) only "New folder…" is offered, because renaming and
    /// deleting need a real folder.
    /// </summary>
    void AddSearchFolderMenu(ContextMenu menu, long? folderId)
    {
        if (_project is null) return;
        var folder = folderId is null ? null : _project.SavedSearches.GetFolder(folderId.Value);
        string here = folder is null ? "at the top of saved searches" : "inside “" + folder.Name + "”";
        menu.Items.Add(Ui.MenuItem("New folder…", () => NewSearchFolder(folderId),
            "Make a folder " + here + "."));
        if (folder is null) return;
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.MenuItem("Rename…", () => RenameSearchFolder(folder),
            "Give the folder a new name."));
        menu.Items.Add(Ui.MenuItem("Delete…", () => DeleteSearchFolder(folder),
            "Delete the folder and the saved searches in it. The documents aren't changed."));
    }

    void NewSearchFolder(long? parentId)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        string where = parentId is long p
            ? "Inside “" + _project.SavedSearches.GetFolder(p)?.Name + "”." : "At the top of saved searches.";
        // An own id of 0 is passed to the name check, since a new folder has no id of its own to
        // skip.
        string? name = IdDialog.Ask(this, "New folder", where, "", "Make",
            n => SearchFolderNameProblem(n, parentId, 0));
        if (name is null) return;
        SearchFolderChange(() => _project.SavedSearches.AddFolder(name, parentId),
            "Made the folder " + name.Trim() + ".");
    }

    void RenameSearchFolder(SearchFolder folder)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        string? name = IdDialog.Ask(this, "Rename folder", "New name for “" + folder.Name + "”.",
            folder.Name, "Rename", n => SearchFolderNameProblem(n, folder.ParentId, folder.Id));
        if (name is null) return;
        SearchFolderChange(() => _project.SavedSearches.RenameFolder(folder.Id, name),
            "Renamed the folder.");
    }

    /// <summary>
    /// The number of searches in the folder only changes the wording of the confirmation. Only the
    /// Primary choice goes on to delete.
    /// </summary>
    void DeleteSearchFolder(SearchFolder folder)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        int holds = _project.SavedSearches.SearchesIn(folder.Id).Count;
        string detail = holds == 0
            ? "The folder and any folders inside it are deleted. Undo in Change History brings it back."
            : "It holds " + FilterText.Count(holds, "saved search")
                + ". They're deleted too. The documents aren't changed, and Undo in Change History " +
                  "brings it all back.";
        if (IdDialog.Show(this, IdDialogKind.Question, "Delete the folder “" + folder.Name + "”?",
                detail, "Delete", null, "Cancel") != IdDialogChoice.Primary)
            return;
        SearchFolderChange(() => _project.SavedSearches.DeleteFolder(folder.Id),
            "Deleted the folder.");
    }

    /// <summary>
    /// Returns null when the name is fine. The trimmed name clashes with a sibling under the same
    /// parent when they match case-insensitively. Folder id is skipped, so a rename can change only
    /// the letter case. Callers must have a project open.
    /// </summary>
    string? SearchFolderNameProblem(string name, long? parentId, long id)
    {
        if (name.Trim().Length == 0) return "Type a name for the folder.";
        return _project.SavedSearches.Folders().Any(f => f.ParentId == parentId && f.Id != id
                && f.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ? "There's already a folder with that name there." : null;
    }

    /// <summary>
    /// Runs the store change, then refreshes undo, the saved-search views and the status line, in
    /// that order. When one of the listed exceptions is thrown, the steps after it are skipped and
    /// its message is shown. Other exceptions are not caught here.
    /// </summary>
    void SearchFolderChange(Action change, string status)
    {
        try
        {
            change();
            UpdateUndo();
            SavedSearchesChanged();
            StatusText.Text = status;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or ArgumentException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "That couldn't be changed", ex.Message, "OK");
        }
    }

    void AddSavedSearchMenu(ContextMenu menu, SavedSearch search)
    {
        menu.Items.Add(Ui.MenuItem("Edit…", async () => await EditSavedSearch(search),
            "Change what the search looks for, its name or its note."));
        // The current folder goes in as "now" so that entry is disabled. A search isn't a folder,
        // so no folder is hidden from the tree.
        menu.Items.Add(SearchMoveMenu(search.FolderId, null,
            to => _project.SavedSearches.MoveSearch(search.Id, to),
            "Put the search in another folder."));
        menu.Items.Add(Ui.MenuItem("Rename…", () => RenameSavedSearch(search),
            "Give the search a new name."));
        menu.Items.Add(Ui.MenuItem("Copy", () => CopySavedSearch(search),
            "Make a copy to change without touching this one."));
        menu.Items.Add(Ui.MenuItem("Delete…", () => DeleteSavedSearch(search),
            "Delete the search. The documents aren't changed."));
    }

    async Task EditSavedSearch(SavedSearch search)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        var now = _project.SavedSearches.Get(search.Id) ?? search; // what's saved now, not the list row
        var dialog = new SavedSearchEditWindow(_project, ColumnInfos, now, now.FolderId)
        { Owner = this, ListColumns = ListColumnNames() };
        // Nothing refreshes if the dialog was cancelled or gave no result.
        if (dialog.ShowDialog() != true || dialog.Result is not { } saved) return;

        UpdateUndo();
        SavedSearchesChanged();
        if (dialog.ShowAfter)
        {
            ShowPage(Docs);
            await UseSavedSearch(saved, SavedSearchAction.Show);
        }
        else StatusText.Text = "Saved “" + saved.Name + "”";
    }

    void RenameSavedSearch(SavedSearch search)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        string? name = IdDialog.Ask(this, "Rename saved search", "New name for “" + search.Name + "”.",
            search.Name, "Rename", n => SavedSearchNameProblem(n, search.Id));
        if (name is null) return;
        SearchFolderChange(() =>
        {
            // The search is read again inside the change, so one deleted in the meantime becomes a
            // KeyNotFoundException that SearchFolderChange reports.
            var now = _project.SavedSearches.Get(search.Id) ?? throw new KeyNotFoundException(
                "That saved search isn't there any more.");
            now.Name = name.Trim();
            _project.SavedSearches.Save(now);
        }, "Renamed it to " + name.Trim() + ".");
    }

    void CopySavedSearch(SavedSearch search)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        string copy = search.Name + " (copy)";
        // Finds a free name by trying numbers from 2. For example, when "Overdue (copy)" exists,
        // it tries "Overdue (copy 2)", then "Overdue (copy 3)", until Find returns null.
        for (int n = 2; _project.SavedSearches.Find(copy) is not null; n++)
            copy = $"{search.Name} (copy {n})";
        SearchFolderChange(() =>
        {
            // A fresh read from the store, so the list's own row isn't changed. An id of 0 makes
            // Save store the copy as a new search rather than overwrite the original.
            var now = _project.SavedSearches.Get(search.Id) ?? throw new KeyNotFoundException(
                "That saved search isn't there any more.");
            now.Id = 0;
            now.Name = copy;
            _project.SavedSearches.Save(now);
        }, "Made “" + copy + "”.");
    }

    void DeleteSavedSearch(SavedSearch search)
    {
        if (_project is null || BlockedWhileReadOnly(null)) return;
        if (IdDialog.Show(this, IdDialogKind.Question, "Delete “" + search.Name + "”?",
                "The documents aren't changed. Undo in Change History brings the search back.",
                "Delete", null, "Cancel") != IdDialogChoice.Primary) return;
        SearchFolderChange(() => _project.SavedSearches.Delete(search.Id),
            "Deleted “" + search.Name + "”.");
    }

    string? SavedSearchNameProblem(string name, long id)
    {
        if (name.Trim().Length == 0) return "Type a name for the search.";
        // The name is free when no search has it or when the one that has it is this search
        // itself.
        var was = _project.SavedSearches.Find(name.Trim());
        return was is null || was.Id == id ? null : "There's already a saved search with that name.";
    }

    /// <summary>
    /// Builds the "Move to" submenu as an indented tree, with the top level first and then folders
    /// depth-first, sorted by name, with one em space per level. Skipping movingFolder also hides
    /// every folder under it, because those are reached only through it. The entry for the current
    /// location is disabled.
    /// </summary>
    MenuItem SearchMoveMenu(long? now, long? movingFolder,
        Action<long?> move, string tip)
    {
        var menu = new MenuItem { Header = "Move to", ToolTip = tip };
        var folders = _project.SavedSearches.Folders();
        void level(long? parent, int depth, string label)
        {
            menu.Items.Add(Move(label, parent, depth));
            foreach (var f in folders
                         .Where(f => f.ParentId == parent && f.Id != movingFolder)
                         .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                level(f.Id, depth + 1, f.Name);
        }
        MenuItem Move(string label, long? inFolder, int depth)
        {
            var item = Ui.MenuItem((depth == 0 ? "" : new string('\u2003', depth)) + label, () =>
            {
                // The location and read-only checks run at click time, since the seat can change
                // after the menu is built.
                if (inFolder == now || BlockedWhileReadOnly(null)) return;
                SearchFolderChange(() => move(inFolder), "Moved it to " + label + ".");
            });
            if (inFolder == now) item.IsEnabled = false;
            return item;
        }
        level(null, 0, "Saved searches (top)");
        // A count of 1 means only the top entry was added, so there is no folder to move into.
        if (menu.Items.Count == 1)
            menu.Items.Add(new MenuItem { Header = "Make a folder first to move it into", IsEnabled = false });
        return menu;
    }

    /// <summary>
    /// The Closed handler unsubscribes so seat changes stop reaching a closed window. The current
    /// snapshot is applied right away, so the window doesn't wait for the first change.
    /// </summary>
    internal void WatchSeats()
    {
        Idle.Watch();
        Seats.Changed += OnSeatChanged;
        Closed += (_, _) => { Seats.Changed -= OnSeatChanged; };
        OnSeatChanged(Seats.Current);
    }

    static string NoSeatTip
        => (Seats.Current.Headline ?? "There's no Valvarex seat for you right now.")
           + " You can look but not change anything. The yellow bar says what to do.";

    /// <summary>
    /// True while any entry is in Producing.
    /// </summary>
    internal static bool IsProducing => Producing.Count > 0;

    /// <summary>
    /// These states can't be solved by waiting or retrying. They send the user to the license page
    /// instead.
    /// </summary>
    static bool NeedsKey(SeatSnapshot s)
        => s.State is SeatState.Ended or SeatState.Refused
            or SeatState.TrialEnded;

    void OpenLicensePage()
    {
        BackstageTabs.SelectedItem = LicenseTab;
        Backstage.IsOpen = true;
    }

    /// <summary>
    /// The trial line shows from 2 days left down: 0 or less says today, 1 says tomorrow, and 2
    /// says in 2 days. _toldNoSeat makes sure AskForSeat is queued only once per loss of seat. It
    /// is queued at ApplicationIdle, so it runs after pending work, and it is reset when editing
    /// comes back.
    /// </summary>
    void OnSeatChanged(SeatSnapshot s)
    {
        UpdateSeatBar(s);
        ApplySeatToWorkspace(s);
        if (s.TrialDaysLeft is { } left && left <= 2)
            StatusText.Text = left <= 0
                ? "Your free trial ends today. Enter a license key under File > License to keep working."
                : left == 1
                    ? "Your free trial ends tomorrow. Enter a license key under File > License to keep working."
                    : $"Your free trial ends in {left} days. Enter a license key under File > License to keep working.";
        if (!s.CanEdit && !_toldNoSeat)
        {
            _toldNoSeat = true;
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(AskForSeat));
        }
        else if (s.CanEdit && _toldNoSeat)
        {
            _toldNoSeat = false;
            // The "seat again" line shows only for these two states.
            if (s.State is SeatState.Held or SeatState.Unreachable)
                StatusText.Text = "You have a Valvarex seat again. You can make changes.";
        }
    }

    /// <summary>
    /// Without a seat, an untitled workspace stops editing and shows the access bar, and one
    /// already read-only just updates the bar. Otherwise it is reopened read-only. With a seat, an
    /// untitled workspace starts editing again if the access bar is up, and a read-only file is
    /// reopened editable once its lock can be held.
    /// </summary>
    void ApplySeatToWorkspace(SeatSnapshot s)
    {
        if (_project is not { } p) return;
        if (!s.CanEdit)
        {
            if (p.IsUntitled || p.IsReadOnly)
            {
                if (p.IsUntitled) SetEditing(false);
                ShowAccessBar(true);
                UpdateAccessBar();
                return;
            }
            string prefix = p.FilePath + "|";
            // Producing keys for this file start with its path and "|", matched
            // case-insensitively. An open owned window other than an IdDialog also delays the
            // switch.
            if (Producing.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                || OwnedWindows.Cast<Window>().Any(w =>
                    w.IsVisible && w is not IdDialog))
            {
                RetrySeatSwitchSoon();
                return;
            }
            string path = p.FilePath;
            Reopen(path, true);
            StatusText.Text = "This workspace is read-only for now: there's no Valvarex seat for you.";
            return;
        }

        if (p.IsUntitled)
        {
            if (_accessBar is { Visibility: Visibility.Visible })
            {
                ShowAccessBar(false);
                SetEditing(true);
            }
            return;
        }
        if (!p.IsReadOnly) return;

        var owner = WorkspaceLock.ReadOwner(p.FilePath);
        // The lock is only taken when nobody holds it or when this session already does.
        if (owner is null || owner.IsThisSession)
        {
            // A non-null result means this session holds the lock, whether it already held it or
            // has just acquired it.
            if ((WorkspaceLock.HeldFor(p.FilePath)
                ?? WorkspaceLock.TryAcquire(p.FilePath, out _)) is not null)
            {
                WorkspaceLock.ClearReadOnly(p.FilePath);
                Reopen(p.FilePath, false);
                return;
            }
        }
        UpdateAccessBar();
    }

    /// <summary>
    /// Only one timer is pending at a time. It fires once and clears itself before trying again, so
    /// a retry that is still blocked can schedule the next one.
    /// </summary>
    void RetrySeatSwitchSoon()
    {
        if (_seatRetry is not null) return;
        _seatRetry = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(30) };
        _seatRetry.Tick += (_, _) =>
        {
            _seatRetry?.Stop();
            _seatRetry = null;
            ApplySeatToWorkspace(Seats.Current);
        };
        _seatRetry.Start();
    }

    /// <summary>
    /// States that need a key open the license page. Otherwise the button is disabled for the
    /// request and enabled again afterwards. If the seat still can't edit, the status line is
    /// cleared and the user is asked.
    /// </summary>
    async Task TryForSeatFromBar()
    {
        if (NeedsKey(Seats.Current))
        {
            OpenLicensePage();
            return;
        }
        _accessButton?.SetCurrentValue(UIElement.IsEnabledProperty, false);
        StatusText.Text = "Asking seats.example for a seat…";
        var was = await Seats.TryAgainAsync();
        _accessButton?.SetCurrentValue(UIElement.IsEnabledProperty, true);
        if (was.CanEdit) return;
        StatusText.Text = "";
        await AskForSeat();
    }

    /// <summary>
    /// The arms are tried in order, so Full or Taken with no holders falls through to the second
    /// arm. Every state not named here gets the connection message.
    /// </summary>
    static string NoSeatMessage(SeatSnapshot s) => s.State switch
    {
        SeatState.Full or SeatState.Taken
        when s.Holders.Count > 0 =>
            (s.Holders.Count == 1
                 ? "This person has it now:\n"
                 : "These people have them now:\n")
            + string.Join("\n", s.HolderLines().Select(l => "•  " + l))
            + "\n\nYou can still open workspaces and look at them, but not change anything. "
            + "Valvarex keeps checking and switches to editing when a seat is free.",
        SeatState.Full or SeatState.Taken
            => "You can still open workspaces and look at them, but not change anything. " +
               "Valvarex keeps checking and switches to editing when a seat is free.",
        SeatState.Ended
            => "You can still open workspaces and look at them, but not change anything. " +
               "Renew at seats.example/account. If you've been sent a new key, enter it under " +
               "File > License.",
        SeatState.Refused
            => "You can still open workspaces and look at them, but not change anything. " +
               "Sign in at seats.example/account for your current key and enter it under " +
               "File > License.",
        SeatState.TrialEnded
            => "The 7-day free trial on this computer is over. " +
               "You can still open workspaces and look at them, but not change anything. " +
               "Enter your license key under File > License, or buy seats at seats.example.",
        _ => "Valvarex needs the internet to get a seat when it starts. You can still open " +
             "workspaces and look at them, but not change anything. Check your " +
             "connection, then choose Try again. To work with no internet, keep your " +
             "seat for up to 7 days under File > License before you go offline.",
    };

    /// <summary>One line along the top of whatever's showing, while there's no seat. Under the
    /// ribbon deliberately, not above it: the ribbon's the window's own.</summary>
    void UpdateSeatBar(SeatSnapshot s)
    {
        // Only NoConnection with a non-null BarText shows the bar. Every other case hides it if it
        // exists.
        var line = s.State == SeatState.NoConnection ? s.BarText() : null;
        if (line is null)
        {
            if (_seatBar is not null) _seatBar.Visibility = Visibility.Collapsed;
            return;
        }
        // The bar is built once, on first need, and placed just after Ribbon in ProjectShell.
        // Later calls only change its text and visibility.
        if (_seatBar is null)
        {
            _seatText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Res<Brush>("AmberText"),
                FontSize = 13,
            };
            _seatBar = new Border
            {
                Background = Ui.Res<Brush>("AmberSoft"),
                BorderBrush = Ui.Res<Brush>("Amber"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 6, 10, 6),
                Child = _seatText,
            };
            AutomationProperties.SetName(_seatBar, "Seat notice");
            DockPanel.SetDock(_seatBar, Dock.Top);
            ProjectShell.Children.Insert(ProjectShell.Children.IndexOf(Ribbon) + 1, _seatBar);
        }
        _seatText.Text = line;
        _seatBar.Visibility = Visibility.Visible;
    }

    /// <summary>The document ids behind the current view.</summary>
    static long[] SourceRows(Project p, string source)
    {
        // A saved-search source is its prefix followed by the search name. The name must match
        // exactly, and the first match is used. When no search has that name, the result is null.
        if (!source.StartsWith(SavedSearchPrefix, StringComparison.Ordinal))
            return p.Grid.RowIds(GridSort.LoadOrder); // "Imported files (…)" and anything else in load order
        string name = source[SavedSearchPrefix.Length..];
        var search = p.SavedSearches.All().FirstOrDefault(s => s.Name == name);
        return search is null ? null : p.SavedSearches.Run(search.Id);
    }

    /// <summary>
    /// Splits on newlines, trims, drops blanks and removes case-insensitive duplicates, keeping the
    /// first. For example, "Smith\n smith \n\nJones" gives Smith and Jones.
    /// </summary>
    static List<string> Terms(SetItem item)
        => item["terms"].Split('\n')
            .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(
                StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// An empty value, malformed JSON or a JSON null all give an empty list, so callers never get
    /// null.
    /// </summary>
    static List<TermResult> TermResults(SetItem item)
    {
        string json = item["results"];
        if (string.IsNullOrEmpty(json)) return new List<TermResult>();
        try
        {
            return JsonSerializer.Deserialize<List<TermResult>>(json)
                ?? new List<TermResult>();
        }
        catch (JsonException)
        {
            return new List<TermResult>();
        }
    }
}
