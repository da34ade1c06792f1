/*
 * Connects the ribbon, the viewer and the document grid to project operations. Each tool window
 * opens as a modal dialog while the viewer's native display is flagged as covered, then hands its
 * result to AfterRun or reloads the project itself. Undo picks one of three sources: the workspace
 * copy taken before a script, the project's edit log, or the change history. Cell edits are parsed
 * before they are saved, and the edited row is repainted afterwards. The side panels, the checked
 * set and the position label follow the grid's selection through _rows, _checked, _selectedRowId,
 * _scriptBackup and IsEditing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Imaging.Scripts;
using Studio.Scripting;

namespace Studio.App
{
  public partial class MainWindow : Fluent.RibbonWindow
  {
    // ---- Viewer conveniences -------------------------------------------------

    /// <summary>Step through the grid from the viewer's prev/next buttons.</summary>
    private void StepFromViewer(int step)
    {
      // A missing or empty grid leaves nothing to step through, so the selection stays as it is.
      if (_rows == null || _rows.Count == 0) return;
      // Example: at index 4 of 5 rows, step +1 gives 5, which is out of range, so the status
      // reports the last document. With nothing selected (-1), step +1 lands on row 0.
      var index = DocGrid.SelectedIndex + step;
      if (index < 0 || index >= _rows.Count)
      {
        StatusText.Text = step > 0 ? "That's the last document." : "That's the first document.";
        return;
      }
      // Changing the index raises SelectionChanged, which moves the viewer through SelectionMoved.
      // ScrollIntoView brings the new row on screen.
      DocGrid.SelectedIndex = index;
      DocGrid.ScrollIntoView(_rows[index]);
    }

    // ---- Images ---------------------------------------------------------------

    private void BrandImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Brand);

    /// <summary>
    /// Every image button opens the same tools window, preset to a different tool.
    /// </summary>
    private void TrimImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Trim);

    /// <summary>Open the exhibit stamps window for the documents in scope.</summary>
    private void ExhibitStamps_Click(object sender, RoutedEventArgs e)
    {
      // Without an open project there is nothing to stamp.
      if (_project == null) return;
      // The current scopes and the selected document id, if there is one, are passed so the window
      // can start on that document.
      var window = new ExhibitStampsWindow(
        _project, ScriptScopes(), (DocGrid.SelectedItem as RowView)?.Row.DocId) { Owner = this };
      // The flag is set for the dialog's lifetime and cleared in finally, so an exception from the
      // window can't leave the viewer marked as covered.
      Viewer.NativeCovered = true;
      try { window.ShowDialog(); }
      finally { Viewer.NativeCovered = false; }
      // AfterRun applies the window's result and any undo it asked for before the exhibit display
      // is reloaded.
      AfterRun(window.Result, window.UndoRequested);
      // The stamps may have changed while the window was open.
      Viewer.ReloadExhibit();
    }

    /// <summary>
    /// Number the document on screen as an exhibit, with the label the viewer asked for,
    /// and keep the viewer on the page it was showing.
    /// </summary>
    private void StampExhibitFromViewer(ExhibitStampRequest request)
    {
      // The pattern both checks that a document is on screen and binds it to doc for the rest of
      // the method.
      if (_project == null || Viewer.CurrentDocument is not { } doc) return;
      // Settings are loaded fresh on each call. Only the copy of the script for the requested
      // design is changed here.
      var settings = ExhibitSettings.Load();
      var script = settings.ScriptFor(request.Design);
      // The label is fixed to the one the viewer asked for. BrandNow is turned off, which matches
      // the status line saying the stamp goes on pages at export time.
      script.ExactLabel = request.Label;
      script.Settings.BrandNow = false;
      // The row and page are captured before the run because AfterRun may rebuild the grid; both
      // are used afterwards to return the viewer to the same place.
      var rowId = doc.RowId;
      var page = Viewer.CurrentPage;
      ScriptRunResult result;
      try
      {
        // The inner finally resets the cursor before either catch shows a dialog, so the wait
        // cursor never stays over an error message.
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        // The script runs on this single row only, and the stamp label is used as the run's
        // description.
        try { result = ScriptRunner.Run(_project, script, [rowId], null, default, $"Stamp exhibit {request.Label}", true); }
        finally { Mouse.OverrideCursor = null; }
      }
      catch (ScriptFailedException failure)
      {
        // A failed script is shown with its own message. The listed I/O, permission, argument and
        // SQLite errors go through ShowError instead, and any other exception is not caught here.
        IdDialog.Show(this, IdDialogKind.Problem, "The exhibit stamp wasn't placed", failure.Message);
        return;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
      {
        ShowError("The exhibit stamp wasn't placed.", ex);
        return;
      }

      // Order matters: the result is applied first, then the row is reselected, the page restored,
      // and the viewer told which label was stamped.
      AfterRun(result, false);
      GoToRow(rowId);
      Viewer.GoToPage(page);
      Viewer.ExhibitStamped(request.Label);

      // Any messages from the run are joined one per line into a single warning dialog, replacing
      // the success status.
      if (result.Messages.Count > 0)
        IdDialog.Show(this, IdDialogKind.Warning, "Check this",
          string.Join("\n", result.Messages.Select(m => m.Text)));
      else
        StatusText.Text = $"{doc.DocId} is exhibit {request.Label}. The stamp goes on its pages when you export images or PDFs.";
    }

    /// <summary>
    /// Take the exhibit stamp off the document on screen, and clear the saved exhibit number
    /// when the field still holds that label.
    /// </summary>
    private void RemoveExhibitFromViewer(ExhibitMark mark)
    {
      // The mark must belong to the document on screen; a mark for any other row is ignored.
      if (_project == null || Viewer.CurrentDocument is not { } doc || doc.RowId != mark.RowId) return;
      var page = Viewer.CurrentPage;
      try
      {
        // The stamp comes off first. The saved number is cleared only when saving is on, a field
        // is named, and that field's value equals the label ignoring case. For example, "ex-12"
        // matches label "EX-12" and is cleared, while "EX-13" is left alone.
        _project.ExhibitStamps.Remove(mark.RowId);
        var settings = ExhibitSettings.Load();
        var field = settings.SaveField.Trim();
        if (settings.SaveNumber && field.Length > 0 &&
            string.Equals(Studio.Imaging.Scripts.ExhibitStamps.SavedNumber(doc, field), mark.Label, StringComparison.OrdinalIgnoreCase))
        {
          // Complete is reached only after SetValues succeeds; the using statement disposes the
          // writer either way.
          using var writer = _project.Documents.BeginWrite($"Removed exhibit {mark.Label}");
          // A null value empties the field. The dictionary's keys ignore case, like the field name
          // comparison above.
          writer.SetValues(doc.DocId, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [field] = null });
          writer.Complete();
        }
      }
      catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
      {
        // Returning here skips the reload, so the grid and viewer are left as they were.
        ShowError("The exhibit stamp wasn't removed.", ex);
        return;
      }
      // The project is reloaded with the status text, then the row and page are restored the same
      // way as after stamping.
      ReloadProject($"{doc.DocId} no longer has an exhibit stamp.");
      GoToRow(doc.RowId);
      Viewer.GoToPage(page);
      Viewer.ReloadExhibit();
    }

    private void RotateImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Rotate);

    private void AddMargins_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Margins);

    private void CleanUpImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.CleanUp);

    private void ConvertImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Convert);

    private void OcrImages_Click(object sender, RoutedEventArgs e) =>
      OpenImageTools(ImageTool.Ocr);

    /// <summary>
    /// This is the shared path for every image button: open the tools window with the selected
    /// document as its starting point, then apply its result.
    /// </summary>
    private void OpenImageTools(ImageTool tool)
    {
      if (_project == null) return;
      var window = new ImageToolsWindow(_project, ScriptScopes(), tool,
        (DocGrid.SelectedItem as RowView)?.Row.DocId) { Owner = this };
      Viewer.NativeCovered = true;
      try { window.ShowDialog(); }
      finally { Viewer.NativeCovered = false; }
      AfterRun(window.Result, window.UndoRequested);
    }

    // ---- Text -----------------------------------------------------------------

    private void TextFromNatives_Click(object sender, RoutedEventArgs e)
    {
      if (_project == null) return;
      // Same modal pattern as the image tools: cover the viewer, show the window, uncover it, and
      // pass the result to AfterRun.
      var window = new TextFromNativesWindow(_project, ScriptScopes()) { Owner = this };
      Viewer.NativeCovered = true;
      try { window.ShowDialog(); }
      finally { Viewer.NativeCovered = false; }
      AfterRun(window.Result, window.UndoRequested);
    }

    // ---- Scripts --------------------------------------------------------------

    private void ScriptPacks_Click(object sender, RoutedEventArgs e) =>
      OpenPackWindow(null, null);

    /// <summary>
    /// Both the file to open and the starting entries are optional; the Script Packs button passes
    /// neither.
    /// </summary>
    private void OpenPackWindow(string? openPath, IEnumerable<ScriptEntry>? start)
    {
      if (_project == null) return;
      var window = new PackWindow(_project, ScriptScopes(), openPath, start) { Owner = this };
      Viewer.NativeCovered = true;
      try { window.ShowDialog(); }
      finally { Viewer.NativeCovered = false; }
      var results = window.Results;
      // Nothing is reloaded unless at least one script changed something. For example, three
      // results with no changes return here with the project untouched.
      if (results == null || results.Count == 0 || !results.Any(r => r.ChangedAnything)) return;
      ReloadProject($"Ran {results.Count} script{(results.Count == 1 ? "" : "s")}.");
      // Only the first non-null backup path across the results becomes the undo point.
      var backup = results.Select(r => r.BackupPath).FirstOrDefault(p => p != null);
      if (backup != null) SetScriptBackup(backup, "the script pack");
      UpdateUndo();
    }

    private void ScriptEditor_Click(object sender, RoutedEventArgs e) =>
      OpenScriptEditor(null);

    private void OpenScriptEditor(string? path)
    {
      if (_project == null) return;
      // AfterScriptWindow is passed as a callback, so the editor reports its runs itself rather
      // than this method reading a result after ShowDialog.
      var window = new ScriptEditorWindow(_project, ScriptScopes(), AfterScriptWindow, path) { Owner = this };
      Viewer.NativeCovered = true;
      try { window.ShowDialog(); }
      finally { Viewer.NativeCovered = false; }
    }

    /// <summary>Put the workspace back to the copy taken before the last script ran.</summary>
    private void UndoScript(bool ask)
    {
      // _scriptBackup pairs the copy's file path (Item1) with a description of what ran (Item2).
      if (_project == null || _scriptBackup is not { } backup) return;
      // If the copy has vanished, it is forgotten and the undo button is refreshed, so the button
      // stops offering it.
      if (!File.Exists(backup.Item1))
      {
        _scriptBackup = null;
        UpdateUndo();
        StatusText.Text = "The copy from before the script is no longer there, so it can't be undone.";
        return;
      }
      // When ask is set, only the primary "Undo" choice continues; Cancel or closing the dialog
      // keeps the workspace.
      if (ask && IdDialog.Show(this, IdDialogKind.Question, $"Undo {backup.Item2}?",
            "The workspace goes back to exactly how it was before that. Any changes made since then are undone too.",
            "Undo", null, "Cancel") != IdDialogChoice.Primary)
        return;
      // The path is read before the project is disposed and set to null.
      var path = _project.FilePath;
      // The grid is detached before disposal, so nothing bound to it reads from a closed project.
      DocGrid.ItemsSource = null;
      _project.Dispose();
      _project = null;
      try
      {
        // Clearing the SQLite connection pools releases their files, so the workspace files can be
        // deleted and replaced by the copy.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The current files are deleted, the copy is placed at the same path, and the copy itself
        // is then removed.
        Project.DeleteFiles(path);
        File.Copy(backup.Item1, path);
        File.Delete(backup.Item1);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        // A failure is reported, but the method carries on: the backup and history undo are
        // dropped and the project is reopened from the same path.
        ShowError("The script couldn't be undone.", ex);
      }
      _scriptBackup = null;
      // The history undo target is dropped because the workspace has just been replaced.
      _historyUndo = null;
      Show(Project.Open(path));
      QueueLiveFields(null);
      StatusText.Text = $"Undone: {backup.Item2}.";
      UpdateUndo();
    }

    private async void FindReplace_Click(object sender, RoutedEventArgs e)
    {
      if (_project == null) return;
      var window = new FindReplaceWindow(_project, ColumnInfos, CurrentColumn, ScopeRows())
      {
        Owner = this,
      };
      // The grid refreshes only when the dialog was accepted and produced a result.
      if (window.ShowDialog() == true && window.Result != null)
        await AfterEdit($"Replaced {window.Result.Describe()}.");
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
      if (_project == null) return;
      // While a cell is open, Ctrl+Z belongs to the textbox.
      if (DocGrid.IsKeyboardFocusWithin && DocGrid.CurrentCell.Column is not null && IsEditing) return;
      try
      {
        // The last project edit decides which undo path runs.
        var lastUndo = _project.Edits.LastUndoable();
        // When BackupIsNewest says the script copy comes after the last edit, the whole workspace
        // is restored after asking first.
        if (BackupIsNewest(lastUndo))
        {
          UndoScript(ask: true);
          return;
        }
        // Nothing to undo in the project and no copy from before a script: fall back to the
        // change history.
        if (lastUndo == null && _scriptBackup == null)
        {
          UndoFromHistory();
          return;
        }
        // Undo can still return null, and that is reported as nothing to undo.
        var info = _project.Edits.Undo();
        if (info == null) { StatusText.Text = "Nothing to undo."; return; }
        // The undone change is remembered and the live fields are queued to recompute before the
        // grid refreshes.
        RememberEditUndo(info);
        QueueLiveFields(null);
        await AfterEdit($"Undone: {info.Description}.");
      }
      catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
      { ShowError("That couldn't be undone.", ex); }
    }

    /// <summary>
    /// Put the grid back the way it was after an edit. While rows are held, the rows on
    /// screen are rebound in place; otherwise the grid sorts again.
    /// </summary>
    private async Task AfterEdit(string status)
    {
      // Holding rows rebinds the same ids in the same order, so an edited row doesn't jump away
      // under a new sort.
      if (HoldRowsCheck.IsChecked == true && _rows != null)
      {
        var at = DocGrid.SelectedIndex;
        Bind(_rows.Ids.ToArray());
        // The old index is restored only if it still falls within the rows. For example, index 7
        // of 10 stays selected.
        if (at >= 0 && at < _rows.Count) DocGrid.SelectedIndex = at;
        // SelectionMoved is called directly so the viewer and panels follow the restored
        // selection.
        SelectionMoved();
        HoldNote.Visibility = Visibility.Visible;
      }
      else
        await Resort(_sort, "Updating the grid…", keepSelection: true);
      // Both branches finish the same way: fields panel, undo button, viewer, then the status
      // text.
      FieldsPanel.Refresh();
      UpdateUndo();
      UpdateViewer();
      StatusText.Text = status;
    }

    /// <summary>The undo button names what it will undo once something has been saved.</summary>
    private void UpdateUndo()
    {
      // With no project, info is null and the button ends up disabled.
      var info = _project?.Edits.LastUndoable();
      // The history target is looked up only when there is no project edit and no script copy,
      // because either of those would be undone first.
      var safe = _project != null && info == null && _scriptBackup == null ? SafeHistoryUndoTarget() : null;
      // Read-only mode disables the button whatever there is to undo.
      UndoButton.IsEnabled = !ReadOnlyMode && (info != null || _scriptBackup != null || safe != null);
      // Tooltip priority: a script copy newer than the last edit, then the last edit with its
      // value count, then any script copy, then the earliest safe history entry, else nothing.
      UndoTip.Text = BackupIsNewest(info)
        ? $"Undo {_scriptBackup!.Value.Item2}: put the workspace back as it was before it."
        : info != null
        ? $"Undo “{info.Description}” ({FilterText.Count(info.Values, "value")})."
        : _scriptBackup is var backup and not null
        ? $"Undo {backup.Value.Item2}: put the workspace back as it was before it ran."
        : safe is { } earlier ? $"Undo: {earlier.Item1.Action}. Change History lists everything that can be undone."
        : "Nothing to undo.";
    }

    // ---- Editing cells --------------------------------------------------------

    private bool IsEditing { get; set; }

    private void CommitGridEdit()
    {
      // Committing the cell and then the row ends both editing levels of the DataGrid.
      if (!IsEditing) return;
      DocGrid.CommitEdit(DataGridEditingUnit.Cell, true);
      DocGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void DocGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
      // SortMemberPath holds the column's index as text. A non-number or an out-of-range index
      // gives null.
      var col = int.TryParse(e.Column.SortMemberPath, out var i) && i < _columns.Count ? _columns[i].Info : null;
      // Non-editable columns cancel the edit. The status explains a locked field, says the column
      // can't be edited otherwise, and is blank for an unknown column.
      if (col is not { CanEdit: true })
      {
        e.Cancel = true;
        StatusText.Text = col?.Field is { Locked: true }
          ? $"“{col.Name}” is locked. Unlock it in the Fields panel to edit it."
          : col == null ? "" : $"{col.Name} can't be edited here.";
        return;
      }
      // While IsEditing is true, Undo_Click leaves Ctrl+Z to the cell's textbox.
      IsEditing = true;
    }

    private void DocGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      // This is cleared before any early return, so cancelled edits end the editing state too.
      IsEditing = false;
      if (e.EditAction != DataGridEditAction.Commit || _project == null ||
          e.Row.Item is not RowView row || !int.TryParse(e.Column.SortMemberPath, out var i) || i >= _columns.Count)
        return;
      var col = _columns[i].Info;
      // Only field-backed columns edited through a TextBox are saved.
      if (col.Field == null || e.EditingElement is not TextBox box) return;
      var text = box.Text;
      // Unchanged text saves nothing; a null cell compares as an empty string.
      if (text == (row.Cells[i] ?? "")) return;

      // Parsing first means an unreadable value never reaches the database — the cell turns red
      // and says why, so what you see is what was saved.
      if (!Studio.Formats.ValueParser.TryParse(col.Field.Type, text, Studio.Formats.DateOrder.MonthFirst, ';', out var value, out var complaint))
      {
        // Cancelling keeps the editor open on the bad text, marked with the danger brush and the
        // parser's complaint as a tooltip.
        e.Cancel = true;
        box.BorderBrush = (System.Windows.Media.Brush)FindResource("Danger");
        box.ToolTip = complaint;
        StatusText.Text = $"{complaint} Fix it, or press Esc to keep the old value.";
        return;
      }

      // SetCell goes through the edit log, which is what lets Ctrl+Z restore the old value.
      try { _project.Edits.SetCell(row.Row.RowId, col.Field.Name, value); }
      catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
      {
        e.Cancel = true;
        StatusText.Text = ex.Message;
        return;
      }
      // Let the editor unwind, then repaint this one row from the saved value.
      var rowId = row.Row.RowId;
      // The project and rows are checked again inside the callback because either may be gone
      // before it runs at background priority.
      Dispatcher.BeginInvoke(() =>
      {
        if (_project == null || _rows == null) return;
        var fresh = _project.Grid.Rows([rowId]);
        // Only a single returned row is applied; any other count leaves the row on screen as it
        // is.
        if (fresh.Count == 1) _rows.Refresh(fresh[0]);
        UpdateUndo();
        UpdateViewer();
        StatusText.Text = $"Changed {col.Field.Name} on {row.Row.DocId}. Ctrl+Z puts it back.";
      }, System.Windows.Threading.DispatcherPriority.Background);
    }

    // ---- Panels ---------------------------------------------------------------

    private void FieldsPanel_Click(object sender, RoutedEventArgs e) =>
      SetPanels(FieldsToggle.IsChecked == true, FamilyToggle.IsChecked == true);

    /// <summary>
    /// Both panel toggles share one handler; the toggles' checked states decide the layout.
    /// </summary>
    private void FamilyPanel_Click(object sender, RoutedEventArgs e) =>
      SetPanels(FieldsToggle.IsChecked == true, FamilyToggle.IsChecked == true);

    private void SetPanels(bool fields, bool family)
    {
      FieldsToggle.IsChecked = fields;
      FamilyToggle.IsChecked = family;
      // The record panel's state is read from its toggle rather than passed in.
      var record = RecordToggle.IsChecked == true;
      var any = fields || family || record;
      // The width is remembered just before everything collapses, so reopening a panel restores
      // it. For example, a 340-pixel column reopens at 340.
      if (!any && PanelColumn.ActualWidth > 0) _panelWidth = PanelColumn.ActualWidth;
      PanelColumn.Width = any ? new GridLength(_panelWidth) : new GridLength(0);
      // An open dock is at least 200 wide; a closed one takes no space at all.
      PanelColumn.MinWidth = any ? 200 : 0;
      PanelSplitterColumn.Width = any ? new GridLength(5) : new GridLength(0);
      // Open rows are star-sized, so two or three open panels split the height equally.
      FieldsRow.Height = fields ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
      FamilyRow.Height = family ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
      // The divider only shows while both tables are up.
      SideSplitter.Visibility = fields && family ? Visibility.Visible : Visibility.Collapsed;
      FieldsPanel.Visibility = fields ? Visibility.Visible : Visibility.Collapsed;
      FamilyPanel.Visibility = family ? Visibility.Visible : Visibility.Collapsed;
      if (fields) FieldsPanel.Refresh();
      if (family) UpdateFamily();
      // The record sits below the others, in the same dock.
      RecordRow.Height = record ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
      // The record splitter shows only when a panel sits above the record.
      RecordSplitter.Visibility = record && (fields || family) ? Visibility.Visible : Visibility.Collapsed;
      RecordPanel.Visibility = record ? Visibility.Visible : Visibility.Collapsed;
      if (record) UpdateRecord();
    }

    private void RecordPanel_Click(object sender, RoutedEventArgs e)
    {
      // Does nothing until the window has loaded.
      if (IsLoaded) SetPanels(FieldsToggle.IsChecked == true, FamilyToggle.IsChecked == true);
    }

    /// <summary>Show the selected row in the record panel, when it is open.</summary>
    private void UpdateRecord()
    {
      if (RecordToggle.IsChecked != true) return;
      var row = (DocGrid.SelectedItem as RowView)?.Row;
      // With no selection, nulls are passed for both the row id and the document id.
      RecordPanel.Show(_project, row?.RowId, row?.DocId);
    }

    /// <summary>Show the selected row's family, when the family panel is open.</summary>
    private void UpdateFamily()
    {
      // This runs on every row change, so it does no work while the panel is closed.
      if (FamilyToggle.IsChecked != true) return;
      FamilyPanel.Show(_project, (DocGrid.SelectedItem as RowView)?.Row.RowId);
    }

    /// <summary>
    /// Select a row by its identifier. The row may be hidden by the current filter; that is
    /// said rather than changing the filter.
    /// </summary>
    private void GoToRow(long rowId)
    {
      if (_rows == null) return;
      // A negative index means the row is not in the current view.
      var index = _rows.IndexOfRow(rowId);
      if (index < 0)
      {
        StatusText.Text = "That family member is hidden by the filter. Clear the filter, or tick Include whole families, to see it.";
        return;
      }
      DocGrid.SelectedIndex = index;
      DocGrid.ScrollIntoView(_rows[index]);
    }

    // ---- Fields ---------------------------------------------------------------

    /// <summary>
    /// Show or hide each grid column as the Fields panel says. When a system column is shown
    /// for the first time, the grid sorts again.
    /// </summary>
    private void ApplyHiddenFields()
    {
      // The earlier value is kept so the resort happens only when a system column first appears.
      var was = _systemShown;
      // A column counts as a system column when it is built in, SystemColumns recognises it, and
      // the Fields panel shows it.
      _systemShown = _columns.Any(c => c.Info.Column.BuiltIn is { } b &&
                                       Studio.Core.Storage.SystemColumns.Find(b) != null &&
                                       FieldsPanel.Shows(c.Header, true));
      if (_systemShown && !was && _project != null)
        _ = Resort(_sort, "Updating the grid…", keepSelection: true);
      foreach (DataGridColumn column in DocGrid.Columns)
      {
        if (int.TryParse(column.SortMemberPath, out var i) && i < _columns.Count)
          column.Visibility = FieldsPanel.Shows(_columns[i].Header, _columns[i].Info.Field == null)
            ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    /// <summary>Rebuild the columns and counts after the fields changed, then sort again.</summary>
    private async Task AfterFieldsChanged()
    {
      if (_project == null) return;
      // Columns are rebuilt before the counts and the resort so both see the new fields.
      BuildColumns();
      UpdateCounts();
      await Resort(_sort, "Updating the grid…", keepSelection: true);
      UpdateUndo();
    }

    // ---- Checked documents ----------------------------------------------------

    /// <summary>Check every document in the current view.</summary>
    private void CheckAll_Click(object sender, RoutedEventArgs e)
    {
      if (_rows == null) return;
      // UnionWith adds the view's ids and keeps any checks outside the view.
      _checked.UnionWith(_rows.Ids);
      RedrawChecks();
    }

    private void UncheckAll_Click(object sender, RoutedEventArgs e)
    {
      // Clears every check, including ones hidden by the filter.
      _checked.Clear();
      RedrawChecks();
    }

    /// <summary>Add the selected rows to the checked documents, keeping earlier checks.</summary>
    private void CheckSelected_Click(object sender, RoutedEventArgs e)
    {
      // Only RowView items are added, by row id, so repeated checks are harmless.
      foreach (var item in DocGrid.SelectedItems.OfType<RowView>())
        _checked.Add(item.Row.RowId);
      RedrawChecks();
    }

    /// <summary>Redraw the column and the count without losing the selection under it.</summary>
    private void RedrawChecks()
    {
      if (_rows == null) return;
      var selected = DocGrid.SelectedIndex;
      // Rebinding the same ids redraws the check column; the selected index is then put back if
      // still in range.
      Bind(_rows.Ids.ToArray());
      if (selected >= 0 && selected < _rows.Count)
      {
        DocGrid.SelectedIndex = selected;
        DocGrid.ScrollIntoView(_rows[selected]);
      }
      UpdateChecked();
    }

    private void UpdateChecked()
    {
      var n = _checked.Count;
      // N0 groups thousands, for example "1,234 checked".
      CheckedText.Text = $"{n:N0} checked";
      CheckedPill.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
      UpdateMassBar();
    }

    // ---- Selection ------------------------------------------------------------

    private void DocGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Rebinding moves the selection underneath the user.
      if (_rebinding) return;
      // When not rebinding, every selection change goes through SelectionMoved.
      SelectionMoved();
    }

    /// <summary>
    /// Everything selection-driven: the position label, the viewer, the family and record
    /// panels, and the family highlight. The panels only update when the row changes.
    /// </summary>
    private void SelectionMoved()
    {
      UpdatePosition();
      var id = (DocGrid.SelectedItem as RowView)?.Row.RowId;
      // Viewer and panels reload only when the row id changes. The position label and family
      // highlight update on every call.
      if (id != _selectedRowId)
      {
        _selectedRowId = id;
        UpdateViewer();
        UpdateFamily();
        UpdateRecord();
      }
      // A null id is passed when nothing is selected.
      _rows?.HighlightFamilyOf(id);
    }

    private void UpdatePosition()
    {
      var total = _rows?.Count ?? 0;
      var index = DocGrid.SelectedIndex;
      // Example: index 0 of 250 rows shows "1 of 250"; with no selection it shows "0 of 250".
      PositionText.Text = index >= 0 ? $"{index + 1:N0} of {total:N0}" : $"0 of {total:N0}";
    }
  }
}
