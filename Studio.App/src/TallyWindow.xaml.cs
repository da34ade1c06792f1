/*
 * Counts how often each value of a chosen column occurs across the documents in a chosen scope,
 * and lets the user pick values to filter to or check. Each change of column or scope reopens the
 * project file on a worker thread and tallies there. A version counter drops results from runs
 * that a newer run has overtaken. The search box narrows only the displayed list; copy and save
 * always export every counted row. Finish stores the outcome, column, values and scope filter
 * before closing, so callers read the Chosen properties after the dialog returns.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>Across the documents, how often each answer occurs.</summary>
public partial class TallyWindow : Window
{
    /// <summary>What the triage view asked for.</summary>
    public enum Outcome
    {
        /// <summary>Closed without asking for anything.</summary>
        None,
        /// <summary>"Filter to these".</summary>
        Filter,
        /// <summary>"Check these".</summary>
        Check
    }

    private readonly Project _project;
    /// <summary>
    /// Keyed by scope so the scope combo's selected choice can look up its filter; a scope listed
    /// twice in the constructor argument makes ToDictionary throw.
    /// </summary>
    private readonly IReadOnlyDictionary<DocScope, FilterNode?> _scopes;
    /// <summary>
    /// Every row from the latest completed tally; the search box filters a view of it but never
    /// shrinks it.
    /// </summary>
    private List<Item> _items = new();
    /// <summary>
    /// Raised on each recount; a finishing run compares its captured number with this to tell
    /// whether it is still the latest.
    /// </summary>
    private int _version;

    public TallyWindow(Project project, IReadOnlyList<ColumnInfo> columns, ColumnInfo? start, IReadOnlyList<(DocScope Scope, string Name, FilterNode? Filter)> scopes)
    {
        InitializeComponent();
        _project = project;
        _scopes = scopes.ToDictionary(s => s.Scope, s => s.Filter);

        // Responsiveness columns and the native-file and document-id built-ins are never offered
        // for counting.
        ColumnCombo.ItemsSource = columns.Where(c => c.Type != FieldType.Responsiveness && c.Column.BuiltIn is not (BuiltInColumn.NativeFile or BuiltInColumn.DocumentId)).ToList();
        // The start column is matched on its Column, so an equal column held by a different
        // ColumnInfo still selects; a responsiveness start gives no selection.
        ColumnCombo.SelectedItem = start is not null && start.Type != FieldType.Responsiveness ? ((List<ColumnInfo>)ColumnCombo.ItemsSource).FirstOrDefault(c => c.Column == start.Column) : null;
        if (ColumnCombo.SelectedItem is null)
        {
            // Falls back to the first column with a Field; FindIndex gives -1 when none has one,
            // which leaves nothing selected.
            ColumnCombo.SelectedIndex = ((List<ColumnInfo>)ColumnCombo.ItemsSource).FindIndex(c => c.Field is not null);
        }

        ScopeCombo.ItemsSource = scopes.Select(s => new Choice<DocScope>(s.Scope, s.Name)).ToList();
        ScopeCombo.SelectedIndex = 0;

        // Caught in the preview phase so F1 opens help even while a child control has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F1) { Help_Click(this, e); e.Handled = true; } };
    }

    /// <summary>What was asked for.</summary>
    public Outcome Chosen { get; private set; } = Outcome.None;

    /// <summary>The column counted.</summary>
    public ColumnInfo? ChosenColumn { get; private set; }

    /// <summary>What it's narrowed to.</summary>
    public FilterNode? ScopeFilter { get; private set; }

    /// <summary>The values chosen.</summary>
    public IReadOnlyList<object?> ChosenValues { get; private set; } = Array.Empty<object?>();

    private ColumnInfo? Column => ColumnCombo.SelectedItem as ColumnInfo;

    /// <summary>
    /// Reruns the tally whenever both a column and a scope are selected; with either missing, the
    /// old results stay on screen.
    /// </summary>
    private async void Settings_Changed(object sender, RoutedEventArgs e)
    {
        if (Column is null || ScopeCombo.SelectedItem is not Choice<DocScope> scope)
        {
            return;
        }
        // If the column changes twice quickly, the first run holds version 1 and the second
        // version 2; when the first finishes, _version is 2, so its rows are thrown away.
        var version = ++_version;
        var column = Column;
        var filter = _scopes[scope.Value];

        BusyText.Visibility = Visibility.Visible;
        List.ItemsSource = null;
        SummaryText.Text = "";
        // Read on the UI thread before the work moves to the background.
        var path = _project.FilePath;

        try
        {
            var rows = await Task.Run(() =>
            {
                // The background run opens its own Project from the file path and disposes it
                // after tallying, instead of touching _project.
                using var project = Project.Open(path);
                return project.Grid.Tally(column.Column, filter);
            });
            if (version != _version)
            {
                return;
            }

            // The total includes the blank row; for multiple choice, a document with several
            // choices adds to several rows, so the total can exceed the document count.
            var total = rows.Sum(t => t.Count);
            _items = rows.Select(t => new Item(t.Value, t.Count, total)).ToList();
            ShowItems();

            var different = rows.Count(t => t.Value is not null);
            var blank = rows.Where(t => t.Value is null).Sum(t => t.Count);
            // For rows A:3, B:1 and blank:2, total is 6, blank is 2 (so 4 filled in), different is
            // 2 and once is 1.
            var once = rows.Count(t => t.Value is not null && t.Count == 1);
            var extra = new List<string>();
            if (column.Type != FieldType.MultipleChoice)
            {
                extra.Add($"{total - blank:N0} filled in, {blank:N0} blank");
            }
            if (once > 0)
            {
                extra.Add(FilterText.Count(once, "value") + " used only once");
            }
            var note = extra.Count == 0 ? "" : " " + string.Join("; ", extra) + ".";
            SummaryText.Text = (column.Type == FieldType.MultipleChoice
                ? FilterText.Count(different, "different choice") + ". A document with several choices is counted once for each."
                : FilterText.Count(different, "different value") + " across " + FilterText.Count(total, "document") + ".") + note;
        }
        catch (Exception x) when (x is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or ArgumentException)
        {
            // Only the latest run reports a failure; exception types other than these three are
            // not caught here.
            if (version == _version)
            {
                SummaryText.Text = "That column couldn't be counted.";
            }
        }
        finally
        {
            // A stale run leaves the busy indicator alone, because the newer run still owns it.
            if (version == _version)
            {
                BusyText.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowItems();
    }

    private void ShowItems()
    {
        // Trimmed, case-insensitive substring match on each row's displayed text.
        var find = SearchBox.Text.Trim();
        List.ItemsSource = find.Length == 0
            ? _items
            : _items.Where(i => i.Text.Contains(find, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var chosen = List.SelectedItems.Cast<Item>().ToList();
        // Both buttons are enabled only while at least one row is selected.
        FilterButton.IsEnabled = CheckButton.IsEnabled = chosen.Count > 0;
        // The check button shows how many documents the selected rows cover, summed from their
        // counts.
        var checking = chosen.Sum(i => i.Count);
        CheckButton.Content = chosen.Count == 0 ? "Check these" : $"Check {checking:N0}";
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click acts as Filter, but only when something is selected.
        if (List.SelectedItems.Count > 0)
        {
            Filter_Click(sender, e);
        }
    }

    private void Filter_Click(object sender, RoutedEventArgs e) => Finish(Outcome.Filter);
    private void Check_Click(object sender, RoutedEventArgs e) => Finish(Outcome.Check);

    private void Finish(Outcome outcome)
    {
        if (Column is null || List.SelectedItems.Count == 0)
        {
            return;
        }
        Chosen = outcome;
        ChosenColumn = Column;
        // The raw values are returned, with null for the blank row, not their display text.
        ChosenValues = List.SelectedItems.Cast<Item>().Select(i => i.Value).ToList();
        ScopeFilter = ScopeCombo.SelectedItem is Choice<DocScope> s ? _scopes[s.Value] : null;
        // Setting DialogResult closes the window and ends ShowDialog with true.
        DialogResult = true;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Column is null || _items.Count == 0)
        {
            return;
        }

        // Tab-separated with CRLF row endings, headed by the column's name.
        var text = new StringBuilder().Append(Column.Name).Append("\tDocuments\tShare\r\n");
        foreach (var item in _items)
        {
            // Every counted row is copied, whatever the search box currently hides.
            text.Append(item.Text).Append('\t').Append(item.Count).Append('\t').Append(item.ShareText).Append("\r\n");
        }
        try
        {
            System.Windows.Clipboard.SetText(text.ToString());
            SummaryText.Text = "Copied " + FilterText.Count(_items.Count, "row") + ". Paste into Excel or an email.";
        }
        catch (COMException)
        {
            // The clipboard can be held by another program, which surfaces here as a COMException.
            SummaryText.Text = "The clipboard is busy. Try again.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// DragMove is called only while the left button is down, since it throws otherwise.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); } }
    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(this, HelpTopics.Tally);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Column is null || _items.Count == 0)
        {
            return;
        }
        // The suggested name strips characters that are invalid in file names from the column name
        // and defaults to a workbook.
        var save = new SaveFileDialog
        {
            Title = "Save the tally",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv",
            FileName = string.Concat(Column.Name.Split(Path.GetInvalidFileNameChars())) + " tally.xlsx"
        };
        if (save.ShowDialog(this) != true)
        {
            return;
        }

        string[] headings = [Column.Name, "Documents", "Share"];
        try
        {
            // A .csv extension in any case chooses CSV; every other name is written as an Excel
            // workbook.
            if (save.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                using var writer = DelimitedWriter.Create(save.FileName, DelimitedFormat.Csv with { Encoding = TextEncodings.Utf8WithBom });
                writer.Write(headings);
                foreach (var item in _items)
                {
                    // The count uses the invariant culture, so unlike CountText it has no group
                    // separators.
                    writer.Write([item.Text, item.Count.ToString(CultureInfo.InvariantCulture), item.ShareText]);
                }
            }
            else
            {
                using var writer = new ExcelWriter(save.FileName, "Tally");
                // Brands the workbook with the workspace's branding and a report context titled
                // after the column.
                writer.Brand(WorkspaceBranding.Resolve(_project), ReportContext.For("Tally: " + Column.Name, _project));
                writer.WriteHeader(headings);
                foreach (var item in _items)
                {
                    writer.Write([item.Text, item.Count.ToString(CultureInfo.InvariantCulture), item.ShareText]);
                }
            }
            SummaryText.Text = $"Saved {FilterText.Count(_items.Count, "row")} to {save.FileName}.";
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // Only file access errors are reported here; the message suggests the usual cause and
            // passes the exception text along as details.
            IdDialog.Show(this, IdDialogKind.Problem, "The tally couldn't be saved.", "Check the file isn't open in another program.", "OK", details: x.Message);
        }
    }

    /// <summary>One value, how many documents have it, and a bar to show it.</summary>
    private sealed class Item(object? value, long count, long total)
    {
        public object? Value { get; } = value;
        public long Count { get; } = count;
        public string Text => FilterText.Show(Value);
        /// <summary>
        /// The blank row is shown in italics.
        /// </summary>
        public FontStyle Style => Value is null ? FontStyles.Italic : FontStyles.Normal;
        public string CountText => Count.ToString("N0");

        /// <summary>
        /// With a total of zero every share is zero, avoiding division by zero.
        /// </summary>
        private double Share => total == 0 ? 0 : (double)Count / total;
        /// <summary>
        /// Bar width is a percentage from 0 to 100, kept at 1 or more for any nonzero count; 1 of
        /// 5000 gives 0.02, which is raised to 1 so the bar stays visible.
        /// </summary>
        public double BarWidth => Math.Max(Share * 100, Count > 0 ? 1 : 0);
        /// <summary>
        /// Shares under 0.1% that are not exactly zero read "&lt;0.1%"; 1 of 5000 is 0.0002, so it
        /// shows that text rather than rounding to zero.
        /// </summary>
        public string ShareText => Share is >= 0.001 or 0 ? Share.ToString("P1") : "<0.1%";
    }
}
