/*
 * Shows the spreadsheet redaction marks held in a NativeRedactionStore as a filterable list, and
 * lets the user remove them or jump to one in a viewer. The constructor builds the controls and
 * then calls Load, which copies every mark and its document id into _all. Fill narrows _all by
 * source and search words into the list and updates the count line. Enable keeps the buttons in
 * step with the selection. Remove deletes the selected marks from the store and reloads, while
 * Open hands one mark's RowId to the caller's callback and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Lists the marks that are blacked out in the exported copies of a spreadsheet, and removes a mark (or several)
/// individually. Removing a mark is recorded in the Change History and can be undone there.
/// Marks made by hand blank out everything in their cells;
/// marks that came out of a search or the PII scan blank out that text wherever it appears in the workbook.
/// </summary>
internal sealed class SpreadsheetRedactionsWindow : Window
{
    /// <summary>True when something was removed.</summary>
    public bool Changed { get; private set; }

    private readonly NativeRedactionStore _store;
    /// <summary>
    /// Receives the RowId of the chosen mark; when null, "Show in viewer" stays disabled.
    /// </summary>
    private readonly Action<long>? _show;
    private readonly ListView _list = new() { SelectionMode = SelectionMode.Extended, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0xD9, 0xD9)) };
    private readonly ComboBox _by = new() { Width = 170, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBox _find = new() { Width = 220, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 2, 4, 2) };
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly Button _remove;
    private readonly Button _open;
    /// <summary>
    /// Unfiltered snapshot, replaced on every Load; Fill only filters it and never queries the
    /// store.
    /// </summary>
    private List<Row> _all = new();

    public SpreadsheetRedactionsWindow(NativeRedactionStore store, Action<long>? show)
    {
        _store = store;
        _show = show;
        Title = "Spreadsheet Redactions";
        Width = 860; Height = 560; MinWidth = 600; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = System.Windows.Media.Brushes.White;
        ShowInTaskbar = false;

        var root = new DockPanel { Margin = new Thickness(16) };
        var note = ToolUi.Note("What's marked here is blacked out in the copy of each spreadsheet that's exported (the original files never change). "
            + "Marks found by a search or the PII scan cover that text wherever it appears in the workbook, including comments, charts and sheet names.");
        note.Margin = new Thickness(0, 0, 0, 12); DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);

        var filter = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var item in new[] { "Everything", "Marked by hand", "Found by a search", "Found by the PII scan" })
            _by.Items.Add(item);
        // Set before the handler is attached, so Fill does not run here while _remove and _open
        // are still unassigned.
        _by.SelectedIndex = 0;
        _by.SelectionChanged += (_, _) => Fill();
        filter.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        filter.Children.Add(_by);
        filter.Children.Add(new TextBlock { Text = "Find", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        filter.Children.Add(_find);
        _find.TextChanged += (_, _) => Fill();
        filter.Children.Add(_count);
        DockPanel.SetDock(filter, Dock.Top);
        root.Children.Add(filter);

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // IsCancel lets Escape close the window as well.
        var cancel = ToolUi.Button("Close", (_, _) => Close(), primary: true);
        cancel.Margin = new Thickness(0);
        cancel.IsCancel = true;
        DockPanel.SetDock(cancel, Dock.Right);
        bottom.Children.Add(cancel);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        _open = ToolUi.Button("Show in viewer", (_, _) => Open());
        _remove = ToolUi.Button("Remove", (_, _) => Remove());
        actions.Children.Add(_open);
        actions.Children.Add(_remove);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var grid = new GridView();
        // Each tuple is header, bound Row property and width; the middle value must match a Row
        // property name or the column stays empty.
        foreach (var (header, field, width) in new[] { ("Document", "Document", 150.0), ("Where", "Where", 190.0), ("What's blacked out", "What", 270.0), ("Marked by", "By", 100.0), ("Shown as", "Label", 90.0) })
            grid.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(field), Width = width });
        _list.View = grid;
        _list.SelectionChanged += (_, _) => Enable();
        // Checking the clicked element's DataContext keeps a double-click on the header or empty
        // space from opening the row that happens to be selected.
        _list.MouseDoubleClick += (_, e) => { if ((e.OriginalSource as FrameworkElement)?.DataContext is Row) Open(); };
        // Delete goes through Remove, so several selected marks still ask for confirmation.
        _list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Delete) Remove(); };
        root.Children.Add(_list);

        Content = root;
        // Runs last because Fill and Enable touch every control created above.
        Load();
    }

    private void Load()
    {
        // Item1 is the mark and Item2 the id of its document.
        _all = _store.AllWithDocIds().Select(m => new Row(m.Item1, m.Item2)).ToList();
        Fill();
    }

    private void Fill()
    {
        // Indexes map to the stored Source values; index 0 (or anything unmatched) gives null,
        // meaning no source filter.
        string? source = _by.SelectedIndex switch { 1 => "drawn", 2 => "found", 3 => "pii", _ => null };
        string words = _find.Text.Trim();
        // Empty or whitespace search text matches every row; otherwise the words are matched
        // case-insensitively against the Document, Where or What text.
        var shown = _all.Where(r => (source is null || r.Mark.Source == source)
            && (words.Length == 0 || r.Document.Contains(words, StringComparison.OrdinalIgnoreCase)
                || r.Where.Contains(words, StringComparison.OrdinalIgnoreCase) || r.What.Contains(words, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        _list.ItemsSource = shown;
        // Spreadsheets are counted by distinct RowId among the shown rows: marks with RowIds 7, 7
        // and 9 read "3 marks in 2 spreadsheets", with "(of 10)" added when a filter hides some.
        int spreadsheets = shown.Select(r => r.Mark.RowId).Distinct().Count();
        _count.Text = _all.Count == 0
            ? "Nothing is marked yet."
            : $"{shown.Count:N0} mark{(shown.Count == 1 ? "" : "s")} in {spreadsheets:N0} spreadsheet{(spreadsheets == 1 ? "" : "s")}"
                + (shown.Count < _all.Count ? $" (of {_all.Count:N0})" : "");
        _count.Foreground = ToolUi.Muted;
        // Refreshes the button states for the newly assigned list.
        Enable();
    }

    private void Enable()
    {
        int selected = _list.SelectedItems.Count;
        _remove.IsEnabled = selected > 0;
        _remove.Content = selected > 1 ? $"Remove {selected:N0}" : "Remove";
        // Opening needs exactly one selected row and a callback to hand it to.
        _open.IsEnabled = selected == 1 && _show != null;
    }

    private void Open()
    {
        if (_list.SelectedItem is not Row row || _show == null) return;
        _show(row.Mark.RowId);
        // The window closes once the mark has been handed to the viewer.
        Close();
    }

    private void Remove()
    {
        var selected = _list.SelectedItems.Cast<Row>().ToList();
        if (selected.Count == 0) return;
        // A single mark is removed without asking; several need the dialog's primary choice.
        if (selected.Count > 1 && IdDialog.Show(this, IdDialogKind.Question,
            $"Remove {selected.Count:N0} redactions?",
            "These places won't be blacked out in the exported spreadsheets any more. You can undo this from the Change History.",
            "Remove", cancel: "Cancel") != IdDialogChoice.Primary)
            return;
        // Removes every selected mark by Id in one call, then reloads from the store so the list
        // and count show what is actually left.
        _store.RemoveMany(selected.Select(r => r.Mark.Id).ToList());
        Changed = true;
        Load();
    }

    /// <summary>
    /// Wraps a mark with its document id; the properties below are the text the list columns bind
    /// to.
    /// </summary>
    private sealed record Row(NativeRedaction Mark, string DocId)
    {
        public string Document => DocId;
        /// <summary>
        /// An empty sheet name means the mark lies outside the cells; text marks show the sheet
        /// plus any area, and other marks use the mark's own Where.
        /// </summary>
        public string Where => Mark.Sheet.Length == 0 ? "Outside the cells" : Mark.Text is not null ? (Mark.Area.Length > 0 ? $"{Mark.Sheet} {Mark.Area}" : Mark.Sheet) : Mark.Where;
        /// <summary>
        /// An Area of "*" on a mark without text covers the whole sheet.
        /// </summary>
        public string What => Mark.Text is not null ? $"“{Mark.Text}” wherever it appears" : Mark.Area == "*" ? "The whole sheet" : "Everything in these cells";
        /// <summary>
        /// Any source other than "pii" or "found", including "drawn", shows as "By hand".
        /// </summary>
        public string By => Mark.Source switch { "pii" => "PII scan", "found" => "Search", _ => "By hand" };
        /// <summary>
        /// An empty label is shown as the default "REDACTED".
        /// </summary>
        public string Label => Mark.Label.Length == 0 ? "REDACTED" : Mark.Label;
    }
}
