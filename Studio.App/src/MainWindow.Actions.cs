/*
 * Runs three grid actions of the main window: a full-text search from the search bar, sorting by a
 * column, and applying a column view. The search checks the query's syntax on the UI thread and
 * then hands index work to RunSearch on a pool thread. RunSearch opens its own index and project
 * from the workspace path instead of using the window's open project. Each action sets shared
 * window state such as _filter and _sort, or passes a new sort, and then awaits Resort, whose true
 * result gates the status text or sort display. Private enums for copying, dropping, explorer and
 * rail choices close the class part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow
{
    #region Search bar

    /// <summary>The search bar's search, off the UI thread: brings the index up to date, runs the words and,
    /// with a saved search chosen, keeps the hits inside it (as the command line's search does).</summary>
    private static IReadOnlyCollection<long> RunSearch(string path, string terms, SavedSearch? search, IProgress<IndexProgress> progress)
    {
        // The index is brought up to date before it is opened, so the query sees current text; the
        // index is disposed before the project opens.
        SearchIndex.Update(path, progress);
        IReadOnlyList<long> hits;
        using (var index = SearchIndex.Open(path))
        {
            hits = index.Search(terms).RowIds;
        }
        if (search is null) return hits;
        using var project = Project.Open(path);
        // A hash set keeps the filter linear and the hits keep their ranked order: hits [5, 9, 2]
        // within {2, 5} give [5, 2].
        var within = project.SavedSearches.Run(search).ToHashSet();
        return hits.Where(within.Contains).ToList();
    }

    /// <summary>Runs the search bar's query, optionally within the chosen saved search, and filters the grid to its hits.</summary>
    private async Task SearchFromBar()
    {
        // A disabled Go button means a search is already running, because the button stays off
        // until the finally block below.
        if (_project == null || _barGo == null || !_barGo.IsEnabled)
            return;
        HideBarProblem();
        string terms = _barTerms.Text.Trim();
        SavedSearch? search = null;
        // A scope entry with a null Id means the whole workspace, so no saved search is looked up.
        if ((_barScope.SelectedItem as BarScope)?.Id is long id)
        {
            search = _project.SavedSearches.Get(id);
            if (search == null)
            {
                ShowBarProblem("That saved search has been deleted.", null, 0);
                // The scopes are refilled so the deleted search drops out of the picker.
                FillBarScopes();
                return;
            }
        }
        // Empty terms either show the chosen saved search as it is or clear the bar, and no index
        // is touched.
        if (terms.Length == 0)
        {
            if (search != null)
                await UseSavedSearch(search, SavedSearchAction.Show);
            else
                ClearSearchBar();
            return;
        }
        try
        {
            // Parsing here reports a syntax error with its position before any slow index work;
            // RunSearch can still throw one, which is caught below.
            QueryParser.Parse(terms);
        }
        catch (SearchSyntaxException syntax)
        {
            ShowBarProblem(syntax.Message, syntax.Position, syntax.Length);
            return;
        }
        string path = _project.FilePath;
        // The prompt appears only when no index exists yet and there are 25,000 or more documents;
        // any choice but the primary one cancels.
        if (!SearchIndex.Exists(path) && _project.Documents.Count >= 25000L
            && IdDialog.Show(this, IdDialogKind.Warning, "Build the search index?",
                $"To search, the text of all {_project.Documents.Count:N0} documents is read and indexed first. This can take a long time. " +
                "The index is saved inside the workspace file, which grows by roughly a third of the size of the text.",
                "Build the index", null, "Not now", null) != IdDialogChoice.Primary)
            return;
        _barGo.IsEnabled = false;
        // The old status is kept so that a failed search can restore it.
        string status = StatusText.Text;
        StatusText.Text = "Searching…";
        // Progress<T> is created on the UI thread, so index updates reach ShowIndexProgress there.
        Progress<IndexProgress> progress = new(update => ShowIndexProgress(update));
        IReadOnlyCollection<long> hits;
        try
        {
            hits = await Task.Run(() => RunSearch(path, terms, search, progress));
        }
        catch (SearchSyntaxException syntax)
        {
            StatusText.Text = status;
            ShowBarProblem(syntax.Message, syntax.Position, syntax.Length);
            return;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or KeyNotFoundException or IOException or OperationCanceledException or SqliteException)
        {
            StatusText.Text = status;
            ShowBarProblem(exception is OperationCanceledException ? "The search was stopped." : exception.Message, null, 0);
            return;
        }
        finally
        {
            _barGo.IsEnabled = true;
        }
        RememberSearch(terms);
        string within = search == null ? "" : $" in “{search.Name}”";
        // RememberFilter is called before _filter is replaced.
        RememberFilter();
        _filter = new RowSetFilter(hits, search == null ? $"it matches {terms}" : $"it's in “{search.Name}” and matches {terms}");
        // Family inclusion and the quick filter state are reset along with the new filter.
        _includeFamilies = false;
        _quick.Clear();
        _quickText.Clear();
        Viewer.ShowSearchHits(terms);
        if (await Resort(_sort, "Filtering…", false))
            StatusText.Text = hits.Count != 0
                ? $"Showing the {hits.Count:N0} documents{within} matching {terms}. Hits are marked in the Text view."
                : $"Nothing{within} matches {terms}.";
    }
    #endregion

    #region Sorting

    /// <summary>Sorts the grid by a column, or adds the column to the current sort as a further key.</summary>
    /// <param name="index">The column's index.</param>
    /// <param name="add">Whether to add the column to the current sort rather than replace it.</param>
    /// <param name="descending">The direction; when unset, a column already sorted on flips.</param>
    /// <param name="natural">Whether to sort numbers within text by value.</param>
    private async Task SortByColumn(int index, bool add, bool? descending = null, bool? natural = null)
    {
        if (_project == null || index < 0 || index >= _columns.Count)
            return;
        GridSort key = _columns[index].Sort;
        // A plain row-order sort with no further keys counts as no keys, so a first click replaces
        // it outright.
        List<GridSort> keys = _sort.BuiltIn == BuiltInColumn.RowOrder && _sort.Then.Count == 0 ? [] : _sort.Keys().ToList();
        int at = keys.FindIndex(k => SameKey(k, key));
        GridSort sort;
        if (add && keys.Count > 0)
        {
            // An existing key flips unless a direction is given: with Date ascending then Name
            // ascending, adding Name gives Name descending.
            if (at >= 0)
                keys[at] = keys[at] with { Descending = descending ?? !keys[at].Descending, Natural = natural ?? keys[at].Natural };
            else
                keys.Add(key with { Descending = descending.GetValueOrDefault(), Natural = natural.GetValueOrDefault() });
            sort = keys[0] with { Then = keys.Skip(1).ToList() };
        }
        else
        {
            // Only a click on the sole sort key without a given direction flips it: with Date then
            // Name, a click on Date gives Date ascending alone.
            bool down = at == 0 && keys.Count == 1 && descending == null ? !keys[0].Descending : descending.GetValueOrDefault();
            // Natural order carries over only when the clicked column was already the primary key.
            sort = key with { Descending = down, Natural = natural ?? (at == 0 && keys[0].Natural) };
        }
        if (await Resort(sort, $"Sorting by {_columns[index].Header}…", true))
            ShowSort();
    }
    #endregion

    #region Views

    /// <summary>Applies a column view — its columns, filter and sort — or, with none, shows every column.</summary>
    /// <param name="view">The view, or null for every column.</param>
    private async Task UseView(Studio.Core.Workspaces.ColumnView? view)
    {
        if (_project == null)
            return;
        _searchView = null;
        _viewName = view?.Name;
        // The view name is stored in the workspace, with an empty string for every column, except
        // for an untitled workspace.
        if (!_project.IsUntitled)
            _project.SetMeta(LastViewKey, view?.Name ?? "");
        string? conditions = view?.Conditions;
        _viewFilter = !string.IsNullOrEmpty(conditions) ? FilterJson.Read(conditions) : null;
        if (view == null)
            FieldsPanel.ShowOnly(_columns.Select(c => c.Header).ToList());
        else
            ApplyView(view.Columns.Select(c => new ViewColumn(c.Name, c.Width)).ToList());
        GridSort sort = _sort;
        string? by = view?.SortField;
        // The sort field is matched to a header ignoring case; with no match the current sort
        // stays, and the Control column always sorts naturally.
        if (!string.IsNullOrEmpty(by) && _columns.FirstOrDefault(c => c.Header.Equals(by, StringComparison.OrdinalIgnoreCase)) is ColumnDef column)
            sort = column.Sort with { Descending = view!.SortDescending, Natural = column.Sort.BuiltIn == BuiltInColumn.Control || column.Sort.Natural };
        // The pickers and conditions refresh whether or not Resort succeeded.
        await Resort(sort, "Switching view…", true);
        RefreshViewPicker();
        RefreshConditions();
        StatusText.Text = view == null ? "Showing every column." : $"Using the view {view.Name}.";
    }
    #endregion

    private enum CopyFormat
    {
        Tab,
        Csv,
        Concordance,
    }

    /// <summary>
    /// None is the zero value, so a default DropKind means no drop.
    /// </summary>
    private enum DropKind
    {
        None,
        Project,
        Import,
        Folder,
    }

    private enum ExplorerView
    {
        Folders,
        Tags,
        Searches,
    }

    private enum RailObject
    {
        Documents,
        ShortMessages,
        Transcripts,
        Exhibits,
        PrivilegeLog,
        Productions,
        Binders,
        Received,
        Processing,
        Reports,
        Jobs,
        Settings,
    }
}
