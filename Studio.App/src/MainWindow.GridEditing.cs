using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Fluent;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    private ContextMenu HeaderMenu(DataGridColumn column, ColumnInfo info)
    {
        var m = new ContextMenu();
        int index = IndexOf(column);
        m.Items.Add(Item("Sort A to Z", () => SortByColumn(index, false, false, natural: false), glyph: "\uE74A"));  // Sort ascending
        m.Items.Add(Item("Sort Z to A", () => SortByColumn(index, false, true, natural: false), glyph: "\uE74B")); // Sort descending
        m.Items.Add(Item("Sort with numbers in order", () => SortByColumn(index, false, false, natural: true),
            tip: "Numbers inside the text sort by value, so DOC2 comes before DOC10."));
        // Adding a second key only makes sense once there is a sort other than load order to add
        // it to.
        bool extend = _sort.BuiltIn is not BuiltInColumn.LoadOrder || _sort.Then.Count > 0;
        m.Items.Add(Item("Then sort by this (A to Z)",
            extend ? () => SortByColumn(index, true, false, natural: null) : null,
            tip: extend ? "Adds this column to the sort, for rows whose earlier sort values are the same. " +
                             "Shift+click a heading does the same." : "Sort by another column first."));
        m.Items.Add(Item("Group by " + info.Name, info.Type == FieldType.LongText ? null : () => GroupBy(info),
            tip: info.Type == FieldType.LongText
                ? "Long text can't be grouped."
                : "Lists every value above the grid with how many documents have it; tick values to show only those."));
        // Offered only when there is already grouping and this column isn't one of its levels.
        if (_groupBy.Count > 0 && _groupBy.All(g => g.Column != info.Column))
        {
            m.Items.Add(Item("Group inside that by " + info.Name,
                info.Type == FieldType.LongText ? null : () => GroupBy(info, add: true),
                tip: "Adds groups within each existing group."));
        }

        m.Items.Add(Item("Clear sort", () => LoadOrder_Click(this, new RoutedEventArgs()), glyph: "\uE8CB"));  // Clear filter
        m.Items.Add(new Separator());

        // FILTER. Long text is never one value, so it can't be filtered to one.
        if (info.Type != FieldType.LongText && info.Column.BuiltIn is not (BuiltInColumn.FileExists or BuiltInColumn.Selected))
        {
            m.Items.Add(Item("Filter by values…", () => WithColumn(info, () => Tally_Click(this, new RoutedEventArgs())), glyph: "\uE71C", // Filter
                tip: "Lists every value in this column with how many documents have it. " +
                        "Pick values to show only those."));
        }

        m.Items.Add(Item("Filter…", () => WithColumn(info, () => Filter_Click(this, new RoutedEventArgs())), glyph: "\uE71C")); // Filter
        m.Items.Add(Item("Show only blanks", () => FilterToValue(info, null, true), glyph: "\uE7C3")); // No entry sign
        m.Items.Add(Item("Show only filled", () => FilterToValue(info, null, false), glyph: "\uE73E")); // Checkmark
        m.Items.Add(Item("Remove all filters",
            CurrentFilter() != null ? () => ClearFilter_Click(this, new RoutedEventArgs()) : null,
            glyph: "\uE894")); // Clear filter
        m.Items.Add(new Separator());

        if (info.Type != FieldType.LongText)
            m.Items.Add(Item("Tally…", () => WithColumn(info, () => Tally_Click(this, new RoutedEventArgs())), glyph: "\uE9D2")); // Bar chart

        m.Items.Add(Item("Batch update…", info.CanEdit ? () => WithColumn(info, () => BatchUpdate_Click(this, new RoutedEventArgs())) : null, glyph: "\uE70F", // Edit
            tip: info.CanEdit ? null
            : info.Field is { Locked: true } ? info.Name + " is locked." : "Built-in columns can't be changed here."));
        m.Items.Add(Item("Find and replace…", info.CanEdit ? () => WithColumn(info, () => FindReplace_Click(this, new RoutedEventArgs())) : null, glyph: "\uE8EE"));
        m.Items.Add(new Separator());

        bool duplicates = _colorRules.Any(r => r.Kind == ColorRuleKind.Duplicates
                                               && r.Column.Equals(info.Name, StringComparison.OrdinalIgnoreCase));
        m.Items.Add(Item(duplicates ? "Stop coloring repeated values" : "Color repeated values",
            () => ToggleDuplicateColor(info),
            tip: "Colors values that more than one document has, so duplicates stand out."));
        m.Items.Add(Item("Color rules…", () => EditColorRules(info)));
        m.Items.Add(new Separator());

        m.Items.Add(Item("Fit the width to the values", () => BestFit(column), glyph: "\uE9A6")); // Auto fit
        // With no table column behind it there is no stored width to return to, so the item is
        // disabled.
        m.Items.Add(Item("Reset the width", index >= 0 ? () => column.Width = new DataGridLength(_columns[index].Width) : null));
        m.Items.Add(Item("Hide " + info.Name, info.Column.BuiltIn is BuiltInColumn.DocId ? null : () => HideColumn(info),
            glyph: "\uED1A", // Hide
            tip: info.Column.BuiltIn is BuiltInColumn.DocId
                ? "DocID always shows." : "The Fields panel brings it back."));
        m.Items.Add(Item("Show every column", ShowEveryColumn, glyph: "\uE890")); // Unhide

        // LAYOUTS
        m.Items.Add(new Separator());
        m.Items.Add(Item("Save this column view…", () => SaveView_Click(this, new RoutedEventArgs()),
            tip: "Saves which columns show, their order and widths as a file to share or use on other workspaces."));
        m.Items.Add(Item("Use a saved column view…", () => UseView_Click(this, new RoutedEventArgs())));
        return m;
    }

    /// <summary>
    /// Fits a column to the widest thing in it - its header or a value.
    /// </summary>
    private void BestFit(DataGridColumn column)
    {
        // measure first (Auto + a layout pass), then freeze at the measured
        // width: a plain Width="*" column in a horizontally scrolling grid
        // treats a finite available width as one *, so the longest value in
        // a column of long text is only ever the one on screen, and no
        // relayout can fix that while the column stays a *.
        column.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
        DocGrid.UpdateLayout();
        // The measured width is clamped between RailNarrow and 600, so one very long value can't
        // make the column wider than 600.
        double measured = Math.Clamp(column.ActualWidth, RailNarrow, 600);
        column.Width = new DataGridLength(measured);
    }

    // --- columns -----------------------------------------------------------

    private void HideColumn(ColumnInfo info)
    {
        FieldsPanel.Hide(info.Name);
        StatusText.Text = "Hid " + info.Name + ". Show every column (right-click a heading) " +
            "or the Fields panel brings it back.";
    }

    // --- copying and filling ------------------------------------------------

    /// <summary>
    /// The selected rows in the order the grid shows them, which its
    /// SelectedItems isn't: that keeps the order the rows were ticked in.
    /// </summary>
    private List<RowView> SelectedInOrder() =>
        DocGrid.SelectedItems.OfType<RowView>().OrderBy(r => r.Index).ToList();

    /// <summary>
    /// The visible columns in their displayed order, with the column each is
    /// bound to in the table, so a copied range and a pasted one line up on
    /// screen as well as field by field.
    /// </summary>
    private List<(int, string)> VisibleColumns() =>
        DocGrid.Columns.Where(c => c.Visibility == Visibility.Visible && IndexOf(c) >= 0)
            .OrderBy(c => c.DisplayIndex)
            .Select(c => (IndexOf(c), _columns[IndexOf(c)].Header))
            .ToList();

    /// <summary>
    /// Puts the selected rows on the clipboard as tab-separated text, CSV or a
    /// Concordance load file, so they paste straight into another program.
    /// </summary>
    private void CopyRows(CopyFormat format, bool headers)
    {
        var rows = SelectedInOrder();
        if (rows.Count == 0) return;
        var columns = VisibleColumns();
        var sb = new StringBuilder();
        if (headers) Line(columns.Select(c => c.Item2));
        foreach (var row in rows) Line(columns.Select(c => row.Cells[c.Item1]));

        // Tab text flattens line breaks to spaces, since a break inside a value would split a row;
        // CSV quotes such values instead, and a Concordance row marks them ®.
        void Line(IEnumerable<string?> values) => AppendRow(values.Select(v => v ?? ""), sb, format);

        string formats = format switch
        {
            CopyFormat.Csv => "as CSV",
            CopyFormat.Concordance => "as a Concordance load file",
            _ => "",
        };
        CopyText(sb.ToString(), ("Copied " + FilterText.Count(rows.Count, "row") + " " + formats).TrimEnd()
            + ". Paste into Excel, an email or a text file.");
    }

    private static string Csv(string? v)
    {
        v ??= "";
        // A value is quoted only when it holds a comma, quote or line break, with inner quotes
        // doubled, so "a,b" is written as "\"a,b\"".
        return v.IndexOfAny([',', '"', '\r', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    private void CopyColumn(int index)
    {
        if (index < 0) return;
        var rows = SelectedInOrder();
        CopyText(string.Join("\r\n",
                     rows.Select(r => (r.Cells[index] ?? "").Replace("\r\n", " ").Replace('\n', ' '))) + "\r\n",
            $"Copied {FilterText.Count(rows.Count, "value")} from {_columns[index].Header}.");
    }

    private void CopyText(string text, string status)
    {
        // The clipboard can be held by another program, which shows up as a COMException; the
        // status says so instead of the copy failing.
        try { Clipboard.SetText(text); StatusText.Text = status; }
        catch (COMException) { StatusText.Text = "The clipboard is busy. Try again."; }
    }

    /// <summary>
    /// Writes the clipboard's tab-separated block into the cells below and to
    /// the right of the selected one, one undo step for the lot. Nothing is
    /// written until every value in the block checks out, so a clipboard that's
    /// half text and half a date the field won't read says which line is wrong
    /// rather than pasting half a block.
    /// </summary>
    private async void Paste()
    {
        if (_project is null || _rows is null || DocGrid.CurrentColumn is not { } startColumn) return;
        string text;
        try { text = Clipboard.GetText(); }
        catch (COMException) { StatusText.Text = "The clipboard is busy. Try again."; return; }
        if (text.Length == 0) { StatusText.Text = "There's nothing to paste."; return; }
        // CRLF is folded to LF and trailing line breaks trimmed first, so the break Excel puts
        // after the last row doesn't become an extra empty line that would clear a row of cells.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')
            .Select(l => l.Split('\t')).ToList();
        var rows = SelectedInOrder();
        if (rows.Count == 0) return;

        var columns = VisibleColumns();
        int startIndex = columns.FindIndex(c => c.Item1 == IndexOf(startColumn));
        if (startIndex < 0) return;

        // A single value onto a multi-selection is filled into every selected
        // row; anything else is pasted from the first selected row down, the
        // way Excel does it.
        var targets = new List<(RowView, string[])>();
        // Only a clipboard of exactly one line with one cell counts as a single value; one line
        // with two tab-separated cells pastes from the first selected row instead of filling.
        if (lines.Count == 1 && lines[0].Length == 1)
            targets.AddRange(rows.Select(r => (r, new[] { lines[0][0] })));
        else
            for (int i = rows[0].Index, line = 0; line < lines.Count && i + line < _rows.Count; line++)
                if (_rows[i + line] is RowView row) targets.Add((row, lines[line]));
        if (lines.Count > targets.Count)
            StatusText.Text = $"Only {targets.Count:N0} of the {lines.Count:N0} copied rows fit below the selected row.";

        var edits = new List<(long, string, object?)>();
        var skippedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        foreach (var (row, values) in targets)
            for (int i = 0; i < values.Length; i++)
            {
                // Values past the last visible column are dropped rather than wrapping around.
                if (startIndex + i >= columns.Count) break;
                var info = _columns[columns[startIndex + i].Item1].Info;
                if (info.Field is not { } field || !info.CanEdit) { skippedColumns.Add(info.Name); continue; }
                string t = values[i].Trim();
                // An empty or all-space cell clears the field instead of going through the parser.
                if (t.Length == 0) { edits.Add((row.Row.RowId, field.Name, null)); continue; }
                if (Studio.Formats.ValueParser.TryParse(field.Type, t, Studio.Formats.DateOrder.MonthFirst, ';',
                    out object? value, out string? why))
                    edits.Add((row.Row.RowId, field.Name, value));
                else if (problems.Count < 5)
                    problems.Add($"{row.Row.DocId}, {field.Name}: {why}");
            }
        if (problems.Count > 0)
        {
            IdDialog.Show(this, IdDialogKind.Warning, "Some values don't fit their fields",
                "Nothing was pasted. Fix these values and copy them again:\n\n" + string.Join("\n", problems),
                "OK");
            return;
        }
        if (edits.Count == 0)
        {
            StatusText.Text = skippedColumns.Count > 0
                ? "Nothing was pasted: " + string.Join(", ", skippedColumns) + " can't be changed here."
                : "There's nothing to paste.";
            return;
        }

        EditResult preview;
        // This first call is a dry run: false keeps it from being written, and 8 appears to cap
        // how many before-and-after lines come back for the dialog, while Values and Documents
        // still count every change.
        try { preview = _project.Edits.SetCells(edits, "Pasted values", false, 8); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { ShowError("Those values can't be pasted.", ex); return; }
        // Zero changed values means every pasted value equals what's there, so no empty undo step
        // is made.
        if (preview.Values == 0) { StatusText.Text = "The pasted values are the same as what's there, so nothing changed."; return; }
        var changedFields = edits.Select(c => c.Item2).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string list = string.Join("\n", preview.Preview.Select(p => $"{p.DocId}  {p.FieldName}:  {FilterText.Show(p.Before)}  →  {FilterText.Show(p.After)}"));
        string more = preview.Values > preview.Preview.Count ? $"\n…and {preview.Values - preview.Preview.Count:N0} more." : "";
        string notPasted = skippedColumns.Count > 0
            ? "\n\n" + string.Join(", ", skippedColumns) + " can't be changed here, so those values are left out." : "";
        // A single changed value is pasted without asking; the question only comes up for two or
        // more.
        if (preview.Values > 1 && IdDialog.Show(this, IdDialogKind.Question,
            "Paste " + FilterText.Count(preview.Values, "value") + "?",
            $"Into {string.Join(", ", changedFields)} on {FilterText.Count(preview.Documents, "document")}:\n\n" +
            $"{list}{more}{notPasted}\n\nCtrl+Z puts them back.", "Paste", null, "Cancel") != 0) return;
        try
        {
            // The real write goes through the same edits list that was checked and previewed, so
            // what the dialog showed is what lands, as one undo step named after the fields.
            var result = _project.Edits.SetCells(edits, "Pasted into " + string.Join(", ", changedFields));
            await AfterEdit("Pasted " + result.Describe() + ". Ctrl+Z puts them back.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { ShowError("Those values couldn't be pasted.", ex); }
    }

    /// <summary>
    /// Ctrl+C copies the selected rows as tab-separated text, with the headings
    /// when more than one row is selected, Ctrl+V pastes over them, and Delete
    /// empties the selected cells of the current column.
    /// </summary>
    private void DocGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into an editing cell or a text box are left to that control, so Ctrl+C there
        // copies its text, not rows.
        if (_project is null || IsEditing || e.OriginalSource is TextBox) return;
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        if (ctrl && e.Key == Key.C) { CopyRows(CopyFormat.Tab, DocGrid.SelectedItems.Count > 1); e.Handled = true; return; }
        if (ctrl && e.Key == Key.V) { Paste(); e.Handled = true; return; }
        // Delete with Shift, Alt or another modifier is ignored; only a plain Delete clears cells.
        if (ctrl || Keyboard.Modifiers != ModifierKeys.None) return;
        if (e.Key != Key.Delete) return;
        ClearCells();
        e.Handled = true;
    }

    /// <summary>
    /// Leaves the selected documents' cells on the current column empty.
    /// </summary>
    private async void ClearCells()
    {
        if (_project is null || DocGrid.CurrentColumn is not { } column || InfoFor(column) is not { } info) return;
        if (!info.CanEdit || info.Field is not { } field)
        {
            StatusText.Text = info.Field is { Locked: true }
                ? info.Name + " is locked. Unlock it in the Fields panel to change it."
                : info.Name + " can't be changed here.";
            return;
        }
        var rows = SelectedInOrder();
        if (rows.Count == 0) return;
        // Clearing one row goes ahead at once; more than one asks first.
        if (rows.Count > 1 && IdDialog.Show(this, IdDialogKind.Question,
            $"Clear {field.Name} in {rows.Count:N0} rows?", "The values are emptied. Ctrl+Z puts them back.",
            "Clear", null, "Cancel") != 0) return;
        try
        {
            var result = _project.Edits.SetCells(
                rows.Select(r => (r.Row.RowId, field.Name, (object?)null)).ToList(), "Cleared " + field.Name);
            // Values stays zero when every selected cell was already empty.
            await AfterEdit(result.Values == 0 ? field.Name + " was already empty."
                : "Cleared " + result.Describe() + ". Ctrl+Z puts them back.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { ShowError("Those values couldn't be cleared.", ex); }
    }

    private void UncheckSelected()
    {
        foreach (var row in DocGrid.SelectedItems.OfType<RowView>())
            _checked.Remove(row.Row.RowId);
        RedrawChecks();
    }

    private void InvertChecks()
    {
        if (_rows is null) return;
        foreach (long id in _rows.Ids)
        {
            // Remove returns false for a row that wasn't checked, which then gets checked, so each
            // visible id is flipped in one pass.
            if (!_checked.Remove(id)) _checked.Add(id);
        }
        RedrawChecks();
        StatusText.Text = $"{_checked.Count:N0} documents checked now";
    }

    /// <summary>Removes the checked documents from the workspace only: their
    /// images, natives and text files stay where they are on disk. A backup is
    /// written first.</summary>
    private void RemoveChecked()
    {
        if (_project is null || _checked.Count == 0 || BlockedWhileReadOnly(null)) return;
        int count = _checked.Count;
        if (IdDialog.Show(this, IdDialogKind.Question,
                "Remove " + FilterText.Count(count, "document") + " from the workspace?",
                "They're taken out of this workspace only. Their images, natives and text files stay where " +
                "they are on disk.\n\nUndo puts them back.", "Remove", null, "Cancel") != 0) return;
        try
        {
            // a backup, so this works like the other edits
            ScriptRunner.PruneBackups();
            string backup = Path.Combine(ScriptRunner.BackupFolder,
                $"{Path.GetFileNameWithoutExtension(_project.FilePath)} before removing documents " +
                $"{DateTime.Now:yyyyMMdd-HHmmss}");
            string path = backup + ".begwb";
            // Two removals in the same second would share a name, so a number from 2 up is added
            // until the name is free.
            for (int n = 2; File.Exists(path); n++) path = $"{backup} ({n}){".begwb"}";
            // The backup has to be written before the removal; if it fails, the exception skips
            // the removal and the checks stay as they were.
            _project.BackupTo(path);
            long removed = _project.Documents.Remove(_checked.ToList());
            // Checks are cleared because the checked ids now point at removed rows.
            _checked.Clear();
            SetScriptBackup(path, "removing " + FilterText.Count(removed, "document"));
            ReloadProject("Removed " + FilterText.Count(removed, "document") +
                " from the workspace. Their files weren't touched. Undo puts them back.");
            UpdateUndo();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { ShowError("The documents couldn't be removed.", ex); }
    }

    // --- grouping -----------------------------------------------------------

    /// <summary>
    /// Groups the grid by a column by sorting on it first; the previous sort
    /// keys follow, so the order within each group is kept. With add, the
    /// column groups inside the existing groups.
    /// </summary>
    private async Task GroupBy(ColumnInfo info, bool add = false)
    {
        if (_project is null) return;
        // Without add, the new column replaces all grouping; with add, it becomes a level inside
        // the ones already there.
        if (!add) _groupBy.Clear();
        if (_groupBy.Any(g => g.Column == info.Column)) return;     // grouped by it already
        _groupBy.Add(info);
        // A value picked under an earlier grouping may not exist under this one, so that quick
        // filter is dropped.
        _quick.Remove(GroupKey);            // a new grouping starts from everything

        // the previous sort stays as the "then" keys: regrouping a grouped
        // grid shouldn't lose the order within each group
        var extra = _sort.BuiltIn is BuiltInColumn.LoadOrder && _sort.Then.Count == 0
            ? new List<GridSort>()
            : [.. _sort.Keys()];
        var keys = _groupBy.Select(SortFor).ToList();
        // Earlier keys that match a grouping column are skipped, so no column is sorted twice.
        keys.AddRange(extra.Where(b => !keys.Any(k => SameKey(k, b))));
        // The first grouping column is the main sort, and every other key follows it in order.
        var sort = keys[0] with { Then = [.. keys.Skip(1)] };
        if (await Resort(sort, "Grouping by " + info.Name + "…", keepSelection: true))
            ShowSort();
    }

    /// <summary>A click on a heading sorts the grid by that column on the database; Shift+click adds it to the sort.</summary>
    private async void DocGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        await SortByColumn(IndexOf(e.Column), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    /// <summary>Marks the sorted columns' headings with their direction and says the order in the status bar.</summary>
    private void ShowSort()
    {
        List<GridSort> keys = _sort.BuiltIn is BuiltInColumn.LoadOrder && _sort.Then.Count == 0 ? [] : _sort.Keys().ToList();
        foreach (var column in DocGrid.Columns)
        {
            int index = IndexOf(column);
            var key = index < 0 ? null : keys.FirstOrDefault(k => SameKey(_columns[index].Sort, k));
            column.SortDirection = key is null ? null : key.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
            var label = column.Header as StackPanel;
            if (label?.Children.Count > 0 && label.Children[0] is StackPanel inner) label = inner;
            if (label?.Children.Count > 1 && label.Children[1] is TextBlock arrow)
                arrow.Text = key is null ? "" : key.Descending ? "\uE70D" : "\uE70E";   // Chevron down / up
        }
        StatusText.Text = keys.Count == 0 ? "Documents are in the order they were loaded"
            : "Sorted by " + string.Join(", then ", keys.Select(k =>
                (_columns.FirstOrDefault(c => SameKey(c.Sort, k))?.Header ?? k.Column?.FieldName) + (k.Descending ? " (Z to A)" : " (A to Z)")));
    }

    /// <summary>The grid's shown columns, in the order they stand, with their widths.</summary>
    private List<ViewColumn> GridViewColumns() => DocGrid.Columns
        .Where(c => c.Visibility == Visibility.Visible && IndexOf(c) >= 0)
        .OrderBy(c => c.DisplayIndex)
        .Select(c => new ViewColumn(_columns[IndexOf(c)].Header, c.ActualWidth))
        .ToList();

    /// <summary>Saves the grid's shown columns, their order and widths as a column set file.</summary>
    private void SaveView_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save this column view", Filter = ViewFilter, FileName = "Columns.idview" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(GridViewColumns()));
            StatusText.Text = "Saved the column view as " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ShowError("The column view couldn't be saved.", ex); }
    }

    /// <summary>Shows a column set file's columns, in its order and widths.</summary>
    private void UseView_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Use a saved column view", Filter = ViewFilter };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var view = JsonSerializer.Deserialize<List<ViewColumn>>(File.ReadAllText(dialog.FileName))
                ?? throw new InvalidDataException("That file holds no columns.");
            ApplyView(view);
            StatusText.Text = "Using the column view " + Path.GetFileNameWithoutExtension(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { ShowError("The column view couldn't be used.", ex); }
    }

    private GridSort SortFor(ColumnInfo info) =>
        (_columns.FirstOrDefault(c => c.Info.Column == info.Column)?.Sort ?? GridSort.LoadOrder)
            with { Natural = info.Type.IsText() };
}
