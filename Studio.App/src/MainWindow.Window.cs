using System.IO;
using System.Windows.Controls.Primitives;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Natives;
using Microsoft.Win32;

namespace Studio.App;

public partial class MainWindow
{
    private void UpdateCounts()
    {
        // Before a project is open there is nothing to count, and the texts keep what they showed.
        if (_project == null) return;
        // Thousands separators, so the numbers read like "7,150".
        DocCountText.Text = _project.Documents.Count.ToString("N0");
        PageCountText.Text = _project.Documents.PageCount.ToString("N0");
        FieldCountText.Text = _project.Fields.Count.ToString("N0");
    }

    // Shows the strip above the grid that says which filter is in place and how many
    // documents it leaves, or hides it when nothing is filtered.
    private void UpdateFilterStrip()
    {
        RefreshConditions();

        // The hold note is hidden on every refresh. Anything that wants it shown has to set it
        // again afterwards.
        HoldNote.Visibility = System.Windows.Visibility.Collapsed;

        FilterNode statusFilter = SetFilter();
        // Without rows there is no count to show, so the strip hides just as it does when there is
        // no filter.
        if (statusFilter == null || _rows == null)
        {
            FilterStrip.Visibility = System.Windows.Visibility.Collapsed;
            // With no filter, the off switch is reset, so the next filter starts switched on.
            _filterOff = false;
            UpdateFooter();
            RefreshGroups();
            RefreshDuplicates();
            return;
        }

        FilterStrip.Visibility = System.Windows.Visibility.Visible;
        FilterCountText.Text = $"Showing {_rows.Count:N0} of {_total:N0} documents";
        FilterDescText.Text = "where " + DescribeFilter() + (_includeFamilies ? ", with their families" : "");
        FilterDescText.ToolTip = FilterDescText.Text;

        // Let the person switch it off without losing it. While it is off, the count
        // says "Filter off: showing all" rather than how many the filter leaves.
        FilterOnCheck.IsChecked = !_filterOff;
        // While the filter is off, this replaces the matching count set above.
        if (_filterOff) FilterCountText.Text = $"Filter off: showing all {_total:N0} documents";

        UpdateFooter();
        RefreshGroups();
        RefreshDuplicates();
    }

    /// <summary>What the filter in place asks for, in words.</summary>
    private string DescribeFilter() => SetFilter()?.Describe() ?? "every document";

    /// <summary>The status bar's footer: how many documents and pages the list shows. The pages are counted
    /// in the background, on a connection of its own; a newer count cancels the one still running.</summary>
    private async void UpdateFooter()
    {
        _footerCancel?.Cancel();
        if (_project is null || _rows is null) { FooterText.Text = ""; return; }
        var cancel = _footerCancel = new System.Threading.CancellationTokenSource();
        var path = _project.FilePath;
        var ids = _rows.Ids.ToList();
        FooterText.Text = $"{ids.Count:N0} documents";
        try
        {
            var pages = await Task.Run(() =>
            {
                using var project = Project.Open(path);
                long total = 0;
                foreach (var chunk in ids.Chunk(5000))
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    total += project.Grid.Rows(chunk).Sum(r => r.PageCount);
                }
                return total;
            }, cancel.Token);
            if (!cancel.IsCancellationRequested && _project?.FilePath == path)
                FooterText.Text = $"{ids.Count:N0} documents · {pages:N0} pages";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException) { }
    }

    private async void Filter_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;

        var dialog = new FilterWindow(_project, ColumnInfos, _filter, _includeFamilies, CurrentColumn, _quick.Count > 0)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true) return;

        // The old filter is remembered before any field changes, so undo restores the state from
        // before the dialog.
        RememberFilter();              // so Undo puts the rows back.
        _filter = dialog.Result;
        _includeFamilies = dialog.IncludeFamilies;
        if (await Resort(_sort, "Filtering…", true))
            StatusText.Text = CurrentFilter() == null
                ? "Showing every document"
                : $"{_rows.Count:N0} documents match the filter";
    }

    // Filters the grid to the documents with a tick, or with rows selected.
    // A tick wins over a selection, so a person who ticks and also clicks a row
    // still gets to filter by the ticks.
    private async void ShowSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var selectedIds = DocGrid.SelectedItems.OfType<RowView>().Select(r => r.Row.RowId).ToList();
        // Both branches are cast to one collection type so the tuple has a single type. The ticks
        // are copied, so later ticking can't change the filter.
        var (ids, what) = _checked.Count > 0
            ? ((IReadOnlyCollection<long>)_checked.ToList(), "ticked")
            : ((IReadOnlyCollection<long>)selectedIds, "selected");
        if (ids.Count == 0)
        {
            StatusText.Text = "Tick some documents, or select rows (Ctrl or Shift + click), then press Show Selected.";
            return;
        }

        RememberFilter();

        _filter = new RowSetFilter(ids, "the " + what + " documents");
        // Families are turned off so the filter shows exactly the ticked or selected rows and
        // nothing linked to them.
        _includeFamilies = false;
        if (await Resort(_sort, "Filtering…", true))
            StatusText.Text = $"Showing only the {FilterText.Count(ids.Count, what + " document")}. " +
                              "Clear Filter shows them all again.";
    }

    private async void ClearFilter_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With nothing filtered there is nothing to clear, and no undo step is recorded.
        if (_project == null || CurrentFilter() == null) return;
        RememberFilter();
        _filter = null;
        _includeFamilies = false;
        _quick.Clear();
        _quickText.Clear();
        // This is read before the clear, since afterwards it would always be empty.
        var hadHeaderFilters = _headerFilters.Count > 0;
        _headerFilters.Clear();
        Viewer.ShowSearchHits(null);
        // The boxes of the header row must not outlast the filter, so rebuild the
        // columns (empty) when the row is shown or had header filters in it.
        if (FilterRowToggle.IsChecked == true || hadHeaderFilters) BuildColumns();
        if (await Resort(_sort, "Clearing the filter…", true))
            StatusText.Text = "Showing every document";
    }

    // Shows or hides the box row under the column headers. Turning it off clears
    // whatever is typed.
    private void FilterRow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without a project the toggle is put back off, so it never shows as on over an empty
        // grid.
        if (_project == null) { FilterRowToggle.IsChecked = false; return; }
        BuildColumns();
        // Turning the filter row off clears what's typed, so the filter has to go too, or
        // it would keep filtering with nothing on screen to say what it filtered.
        if (FilterRowToggle.IsChecked != true && _quick.Count > 0)
        {
            _quick.Clear();
            _quickText.Clear();
            // The re-sort is started without awaiting it, because this handler isn't async.
            _ = Resort(_sort, "Clearing the filter row…", true);
        }
    }

    // Reads every header box and filters by what they say. A box whose text can't be
    // read is marked, and nothing is re-queried when the filters haven't changed.
    private async System.Threading.Tasks.Task ApplyQuickFilters()
    {
        if (_project == null) return;

        var built = new Dictionary<string, Studio.Core.Storage.FilterNode>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var column in DocGrid.Columns)
        {
            // Only headers built as a two-child panel, with a text box carrying its column, are
            // filter cells. Other columns are skipped.
            if (column.Header is not System.Windows.Controls.StackPanel wrap || wrap.Children.Count != 2 ||
                wrap.Children[1] is not System.Windows.Controls.TextBox box ||
                box.Tag is not ColumnDef cell)
                continue;
            if (FilterText.TryQuick(cell.Info, box.Text, out var node, out var problem))
            {
                box.BorderBrush = (System.Windows.Media.Brush)FindResource("Line");
                box.ToolTip = null;
                // A readable box can yield no condition, as when it is empty. That column then
                // drops out of the filter.
                if (node != null) built[cell.Header] = node;
            }
            else
            {
                box.BorderBrush = (System.Windows.Media.Brush)FindResource("Danger");
                box.ToolTip = problem;
                // A box whose text can't be read keeps the filter it had.
                if (_quick.TryGetValue(cell.Header, out var keep)) built[cell.Header] = keep;
            }
        }
        // Nothing is re-queried only when the new set matches the old one exactly: the same number
        // of columns, and every column present before with an equal filter. A column added,
        // dropped or changed counts as new.
        if (built.Count == _quick.Count && !built.Any(kv => !_quick.TryGetValue(kv.Key, out var old) || !Equals(old, kv.Value)))
            return; // nothing new to filter by; pressing doesn't cost a re-query.

        RememberFilter();

        _quick.Clear();
        foreach (var kept in built) _quick[kept.Key] = kept.Value;
        await Resort(_sort, "Filtering…", true);
    }

    // Ticks every document the current filter leaves on screen, down every page of it.
    private void CheckShown_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_rows == null) return;
        // The rows' ids cover every row the filter leaves, not just those drawn, and they are
        // added to the ticks already there.
        _checked.UnionWith(_rows.Ids);
        RedrawChecks();
        StatusText.Text = $"Checked the {_rows.Count:N0} documents shown";
    }

    private List<(DocScope Kind, string Label, IReadOnlyCollection<long> RowIds)> ScopeRows()
    {
        var rows = new List<(DocScope, string, IReadOnlyCollection<long>)>();
        // What a tool opened against is listed first.
        if (_toolScope is var (componentColumn, scopeIds)) rows.Add((DocScope.Picked, componentColumn, scopeIds));
        // What you have ticked for action. If you ticked some, those are the documents,
        // because ticking is a choice of what to work on.
        if (_checked.Count > 0) rows.Add((DocScope.Checked, $"Checked documents ({_checked.Count:N0})", _checked.ToList()));
        var selectedIds = DocGrid.SelectedItems.OfType<RowView>().Select(r => r.Row.RowId).ToList();
        // The rows the filter left on screen, for the tools that work on what the person can see.
        if (CurrentFilter() != null && _rows != null)
            rows.Add((DocScope.Shown, $"Documents shown by the filter ({_rows.Count:N0})", _rows.Ids));
        // Only offer the selection if the person's selection actually spans more than one row.
        if (selectedIds.Count > 1)
            rows.Add((DocScope.Selected, $"Selected rows ({selectedIds.Count:N0})", selectedIds));
        rows.Add((DocScope.All, $"All documents ({_total:N0})",
            _project.Grid.RowIds(GridSort.LoadOrder)));
        return rows;
    }

    // Counts the documents by the values of chosen columns, then filters the grid to a
    // chosen combination or ticks its documents.
    private async void Pivot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        // The All scope gets no filter at all, so the window counts the whole project without
        // building a row set as large as it.
        var scopes = ScopeRows().Select(s => (s.Kind, s.Label,
            (FilterNode?)(s.Kind == DocScope.All ? null : new Studio.Core.Storage.RowSetFilter(s.RowIds, s.Label)))).ToList();
        var window = new PivotWindow(_project, ColumnInfos, CurrentColumn, scopes)
        {
            Owner = this,
        };
        if (window.ShowDialog() != true || window.ChosenFilter is not FilterNode filter) return;
        if (window.Chosen == TallyWindow.Outcome.Filter)
        {
            RememberFilter();
            // A chosen combination narrows the filter already in place rather than replacing it.
            // With no filter, it becomes the filter.
            _filter = _filter == null ? filter : new FilterGroup([_filter, filter]);
            if (await Resort(_sort, "Filtering…", true))
                StatusText.Text = $"{_rows.Count:N0} documents match";
        }
        else
        {
            // Ticking adds to the existing ticks. It never clears any, and the grid's filter is
            // not changed.
            var ids = _project.Grid.RowIds(GridSort.LoadOrder, filter);
            _checked.UnionWith(ids);
            RedrawChecks();
            StatusText.Text = $"Checked {ids.Length:N0} documents ({window.ChosenText})";
        }
    }

    private async void Tally_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;

        var scopes = ScopeRows().Select(s => (s.Kind, s.Label,
            (FilterNode?)(s.Kind == DocScope.All ? null : new Studio.Core.Storage.RowSetFilter(s.RowIds, s.Label)))).ToList();
        var window = new TallyWindow(_project, ColumnInfos, CurrentColumn, scopes)
        {
            Owner = this,
        };
        if (window.ShowDialog() != true || window.ChosenColumn == null) return;

        var picked = window.ChosenValues;
        var values = picked.Where(v => v != null).Select(ValueCodec.Text).ToList();
        FilterNode node = new FilterCondition(window.ChosenColumn.Column, FilterOp.OneOf, null, null) { Values = values };
        // A null among the picked values stands for blank cells. It is matched with IsEmpty,
        // because IsOneOf is only given the non-null values.
        if (picked.Any(v => v == null))
        {
            FilterNode blank = new FilterCondition(window.ChosenColumn.Column, FilterOp.IsBlank, null, null);
            // If blank was the only pick, the empty IsOneOf is dropped and the blank test stands
            // alone.
            node = values.Count > 0 ? new FilterGroup([node, blank], Any: true) : blank;
        }

        if (window.Chosen == TallyWindow.Outcome.Filter)
        {
            RememberFilter();
            _filter = _filter == null ? node : new FilterGroup([_filter, node]);
            if (await Resort(_sort, "Filtering…", true))
                StatusText.Text = $"{_rows.Count:N0} documents match";
        }
        else
        {
            // Ticking ignores the grid's filter. It only limits the ticks to the scope chosen in
            // the window, when there is one.
            var scoped = window.ScopeFilter == null ? node : new FilterGroup([window.ScopeFilter, node]);
            var ids = _project.Grid.RowIds(GridSort.LoadOrder, scoped);
            _checked.UnionWith(ids);
            RedrawChecks();
            StatusText.Text = $"Checked {ids.Length:N0} documents";
        }
    }

    // Batch update: sets many documents' coding at once. Same scope choice and undo as
    // the other document tools.
    private async void BatchUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var window = new BatchUpdateWindow(_project, ColumnInfos, CurrentColumn, ScopeRows())
        {
            Owner = this,
        };
        var ok = window.ShowDialog();
        // Refreshed whether it ran or was cancelled: the window adds fields itself, so a
        // cancel could still leave a new field the grid doesn't show yet.
        if (window.AddedField) await AfterFieldsChanged();
        if (ok is true && window.Result is { } result)
            await AfterEdit($"Updated {result.Describe()}.");
    }

    // Batch convert dates: rewrites a date column's stored text into one format, with the
    // same scope choice and undo as the other document tools.
    private async void ConvertDates_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var window = new ConvertDatesWindow(_project, ScopeRows(), ColumnInfos, CurrentColumn)
        {
            Owner = this,
        };
        var ok = window.ShowDialog();
        // Refreshed whether the conversion ran or not: the window can add fields itself.
        if (window.AddedField) await AfterFieldsChanged();
        // Ticking the unreadable values only happens when the person confirmed the conversion.
        if (ok is not true) return;
        if (window.Result is { } result)
            await AfterEdit($"Converted {result.Describe()}.");

        // Values that can't be read as dates are left as they are; ticking them lets the
        // person find them.
        if (window.CheckUnreadable && window.Unreadable.Count > 0)
        {
            _checked.UnionWith(window.Unreadable);
            RedrawChecks();
            StatusText.Text = $"Checked the {window.Unreadable.Count:N0} documents whose value isn't a date.";
        }
    }

    // The File Paths dialog: changes the file paths stored in the project when the files
    // have been moved, for all documents, the current one or one of the usual scopes.
    private void FilePaths_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        // Null ids mean every document, not an empty set.
        var rows = new List<(string, IReadOnlyCollection<long>?)> { ($"All documents ({_total:N0})", null) };
        // The document in the grid comes right after all documents.
        if (DocGrid.CurrentItem is RowView current && current.Row is { } one)
            rows.Add(($"This document only ({one.DocId})", new[] { one.RowId }));
        // All documents is left out here because it already heads the list, with null ids standing
        // for everything.
        rows.AddRange(ScopeRows().Where(s => s.Kind != DocScope.All).Select(s => (s.Label, s.RowIds)));
        var window = new FilePathsWindow(_project, rows) { Owner = this };
        if (window.ShowDialog() == true && window.Result is { } result)
            ReloadProject($"Changed {result.Changed:N0} file paths. {result.FoundAfter:N0} of {result.Files:N0} files can be found now.");
    }

    // Links families from a field of the documents. Undo puts the old links back.
    private async void FamiliesFromField_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var window = new FamiliesWindow(_project) { Owner = this };
        if (window.ShowDialog() == true && window.Result is { } result)
        {
            await AfterEdit($"Linked {result.Families:N0} families; {result.Changed:N0} documents changed. Undo puts them back.");
            // The family highlight has to follow the new links.
            UpdateFamily();
            // The highlight is recomputed for the selected row after the reload, or it would still
            // show the links from before.
            _rows?.HighlightFamilyOf((DocGrid.SelectedItem as RowView)?.Row.RowId);
        }
    }

    // Runs the quality checks over the project and shows what they find. A finding can
    // take the grid to its document, or tick the documents involved.
    private void RunQc_Click(object sender, System.Windows.RoutedEventArgs e)
        => OpenQc(null, null);
    private void VolumeCheck_Click(object sender, System.Windows.RoutedEventArgs e)
        => OpenQc(new[] { "volume" }, "Volume check");
    private void BatesGaps_Click(object sender, System.Windows.RoutedEventArgs e)
        => OpenQc(new[] { "bates-gaps", "duplicate-bates" }, "Bates gaps and duplicates");

    private void OpenQc(IReadOnlyCollection<string>? only, string? title)
    {
        if (_project == null) return;
        var window = new QcWindow(_project, only, title)
        {
            Owner = this,
        };
        Viewer.NativeCovered = true;
        // The return inside try still runs the finally, so a cancelled window also uncovers the
        // native view.
        try { if (window.ShowDialog() != true) return; }
        finally { Viewer.NativeCovered = false; }
        if (window.GoToDocId is { } show &&
            _project.Documents.Find(show) is { } document) GoToRow(document.RowId);
        if (window.DocumentsToCheck is { Count: > 0 } ids)
        {
            // Findings whose document can no longer be found are dropped, so the count covers only
            // the rows actually ticked.
            var rows = ids.Select(id => _project.Documents.Find(id)?.RowId).OfType<long>().ToList();
            _checked.UnionWith(rows);
            RedrawChecks();
            StatusText.Text = $"Checked the {rows.Count:N0} documents with findings.";
        }
    }

    // Remember the copy a tool just wrote, so the ribbon's Undo uses it when it's the newest
    // copy, and say which tool made it.
    private void SetScriptBackup(string path, string description)
    {
        _scriptBackup = (path, description);
        _scriptBackupAt = DateTime.UtcNow;
    }

    // The script's copy is what Undo should use when it was made after the edit the file still
    // remembers (no edit remembered, or one older than the copy), and not before it, where it
    // predates a change the ribbon has since made.
    private bool BackupIsNewest(Studio.Core.Storage.UndoInfo? lastEdit)
        => _scriptBackup is { } copy && (lastEdit is null || lastEdit.At < _scriptBackupAt);

    // What the Tools window offers as "Apply to": the grid's scopes, with no ids for all
    // documents.
    private List<ScriptsWindow.ScopeChoice> ScriptScopes()
        => ScopeRows().Select(s => new ScriptsWindow.ScopeChoice(s.Label, s.Kind == DocScope.All ? null : s.RowIds)).ToList();

    // The Tools button: opens the script library.
    private void ScriptLibrary_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var window = new ScriptsWindow(_project, ScriptScopes()) { Owner = this };
        Viewer.NativeCovered = true;
        try { window.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        AfterLibraryWindow(window);
        // A script may have changed the spreadsheet marks.
        Viewer.RefreshSpreadsheetMarks();
    }

    // Document actions from the Tools button's menu, each opening its script.
    private void NumberDocuments_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Number Documents");
    private void RenumberPages_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Renumber Pages");
    private void CheckFiles_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Check Files and Pages");
    private void Placeholders_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Make Placeholder Pages");

    // The redaction tools.
    private void Redact_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Redact Images");
    private void FindRedact_Click(object sender, System.Windows.RoutedEventArgs e) => OpenAutoRedact();
    private void PiiScan_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("PII Scan");
    private void BurnRedactions_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Burn Redactions");
    // Spreadsheets: find text to redact, and manage the marks on native files.
    private void FindInSheets_Click(object sender, System.Windows.RoutedEventArgs e) => OpenScript("Find and Redact in Spreadsheets");
    private void SheetRedactions_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_project == null) return;
        var dialog = new SpreadsheetRedactionsWindow(_project.NativeRedactions, rowId =>
        {
            GoToRow(rowId);
            if (ViewerToggle.IsChecked != true) SetViewer(true);
            Viewer.ShowNativeTab();
        }) { Owner = this };
        Viewer.NativeCovered = true;
        try { dialog.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        if (dialog.Changed)
        {
            Viewer.RefreshSpreadsheetMarks();
            UpdateUndo();
        }
    }

    // The library's window, opened on one script.
    private void OpenScript(string name)
    {
        if (_project == null) return;
        var window = new ScriptsWindow(_project, ScriptScopes(), null, false, name) { Owner = this };
        Viewer.NativeCovered = true;
        try { window.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        AfterLibraryWindow(window);
    }

    // What one run through the library's window leaves behind: its result, and the undo the
    // person asked for from inside the window.
    private void AfterScriptWindow(ScriptsWindow window)
    {
        if (window.Result is { } result) AfterRun(result, window.UndoRequested);
    }

    // Besides the run's consequences, the library window can ask to edit a script or to
    // open a pack of scripts.
    private void AfterLibraryWindow(ScriptsWindow library)
    {
        AfterScriptWindow(library);
        // An edit request ends here, so a pack request from the same window is not opened as well.
        if (library.EditRequested is { } editName)
        {
            OpenScriptEditor(editName);
            return;
        }
        if (library.PackRequested is { Count: > 0 } pack)
            OpenPackWindow(null, pack);
    }

    // What a run or undo asks of the grid: reloads what the run may have changed, remembers
    // its copy for the ribbon's Undo, and takes the undo the window asked for.
    private void AfterRun(Studio.Scripting.ScriptRunResult? result, bool undoRequested)
    {
        // A run that was cancelled or never started leaves nothing to reload.
        if (result is not { } done) return;
        if (done.ChangedAnything)
        {
            ReloadProject($"{done.ScriptName}: {done.Describe()}");
            // So the ribbon's undo knows this is the newest copy on offer.
            if (done.BackupPath is { } backup) SetScriptBackup(backup, done.ScriptName);
            UpdateUndo();
        }
        else if (done.Report.Lines.Count > 0)
            ReloadProject(done.ScriptName + ": " + done.Report.Lines[0]);
        // The undo runs last, after the reload and after the run's copy is registered, so it works
        // against the state the run left behind.
        if (undoRequested) UndoScript(ask: false);
    }

    // Turns one page image. The page is the one in the viewer while it's showing, else the
    // first page of the document picked in the grid.
    private void TurnPage(int degrees)
    {
        if (_project == null) return;
        Document doc;
        int pageIndex;
        if (ViewerToggle.IsChecked == true && Viewer.CurrentDocument is { } viewed)
        {
            doc = viewed;
            pageIndex = Viewer.CurrentPage;
        }
        else if (DocGrid.SelectedItem is RowView { Row: { } row } && _project.Documents.Find(row.DocId) is { } picked)
        {
            doc = picked;
            pageIndex = 0;
        }
        else
        {
            StatusText.Text = "Pick a document in the grid first.";
            return;
        }
        // The viewer's page index is clamped to the last page, so a page number beyond the
        // document checks the last page's image instead of throwing. The check also stops a
        // document with no pages before the rotation runs.
        if (doc.Pages.Count == 0 || string.IsNullOrWhiteSpace(doc.Pages[Math.Min(pageIndex, doc.Pages.Count - 1)].ImagePath))
        {
            StatusText.Text = doc.DocId + " has no page image to turn.";
            return;
        }

        // The native view is marked covered while the rotation's window may be up. The finally
        // lifts it again on the early return in the catch, or on an exception the catch lets
        // through.
        Viewer.NativeCovered = true;
        Studio.Scripting.ScriptRunResult? result;
        bool detached;
        try
        {
            result = ImageToolsWindow.QuickRotate(this, _project, doc, pageIndex, degrees, out detached);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            ShowError("The page couldn't be turned.", ex);
            return;
        }
        finally { Viewer.NativeCovered = false; }
        // A detached result means the rotation goes on in the full image tools, so nothing here
        // reloads or moves the grid.
        if (detached) { OpenImageTools(ImageTool.Rotate); return; }
        if (result == null) return;
        // The row id is taken before AfterRun, which can reload the project, so the grid can
        // return to the same document and page afterwards.
        var rowId = doc.RowId;
        AfterRun(result, undoRequested: false);
        GoToRow(rowId);
        Viewer.GoToPage(pageIndex);
    }
}
