/*
 * Builds a dialog that rewrites the dates held in a text or date field, either into a new text
 * field or back into the same field. Every control edit goes through Changed, which restarts a 400
 * ms timer. When the timer fires, Preview reads the controls into a Settings snapshot, opens a
 * second connection to the project file on a worker thread and runs Work to list what would
 * change. Apply runs Work again on another connection and writes the changes in one SetCells call.
 * A version counter drops previews that finish after a newer one started, and the _running flag
 * keeps the window open while Apply is writing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>Converts the dates in a date or text field between formats,
/// writing the result to a new field or back into the same one. Reads
/// and writes through a connection of its own.</summary>
internal sealed class ConvertDatesWindow : Window
{
    /// <summary>The format choice under which a pattern is typed by
    /// hand.</summary>
    private const string CustomLabel = "Custom pattern…";

    /// <summary>
    /// Number of row ids fetched from the grid per Rows call in Work; 5,000 rows, for instance, are
    /// read as batches of 2,000, 2,000 and 1,000.
    /// </summary>
    private const int Chunk = 2000;

    /// <summary>
    /// Set by Apply to what SetCells returns; when the plan has no changes, no edit is made and
    /// this is left null.
    /// </summary>
    public EditResult Result { get; private set; } = null!;

    /// <summary>True when a new field was created for the dates.</summary>
    public bool AddedField { get; private set; }

    /// <summary>Documents where the field held something that wasn't a
    /// date the format reads - left as they are.</summary>
    public IReadOnlyList<long> Unreadable { get; private set; } = [];

    /// <summary>Whether the user asked for the documents that couldn't be
    /// read to be checked.</summary>
    public bool CheckUnreadable { get; private set; }

    /// <summary>
    /// Used on the UI thread for field lookups, the order sample and adding the new field; the
    /// worker threads open their own Project from its FilePath instead.
    /// </summary>
    private readonly Project _project;
    /// <summary>
    /// Row ids per scope, keyed by the scope value; ToDictionary throws ArgumentException if two
    /// entries share a scope.
    /// </summary>
    private readonly IReadOnlyDictionary<DocScope, IReadOnlyCollection<long>> _scopes;
    private readonly ComboBox _field;
    private readonly ComboBox _scope;
    private readonly ComboBox _order;
    private readonly ComboBox _format;
    private readonly TextBox _custom;
    private readonly TextBlock _orderHint;
    private readonly CheckBox _keepTime;
    private readonly CheckBox _excel;
    private readonly RadioButton _toNew;
    private readonly TextBox _newName;
    private readonly RadioButton _inPlace;
    private readonly TextBlock _previewTitle;
    private readonly ListView _preview;
    private readonly TextBlock _status;
    private readonly Button _ok;
    /// <summary>
    /// Debounces Preview: each change restarts it, so a preview runs 400 ms after the last edit
    /// rather than on every keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Incremented by each Preview; a preview whose number is no longer current when its work
    /// returns discards its result.
    /// </summary>
    private int _version;
    /// <summary>
    /// True while Apply is writing; Cancel and window closing are held off until it is cleared.
    /// </summary>
    private bool _running;

    public ConvertDatesWindow(Project project,
        IReadOnlyList<(DocScope Scope, string Label, IReadOnlyCollection<long> Rows)> scopes,
        IEnumerable<ColumnInfo> columns, ColumnInfo? start)
    {
        _project = project;
        _scopes = scopes.ToDictionary(s => s.Scope, s => s.Rows);

        Title = "Convert dates";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        MinHeight = 440;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _field = new ComboBox();
        // Only columns with a Field whose type is text, long text, date or date-time are offered;
        // columns with no Field are skipped.
        foreach (var f in columns.Where(c => c.Field is { } field
            && field.Type is FieldType.Text or FieldType.LongText
                or FieldType.Date or FieldType.DateTime))
        {
            _field.Items.Add(f);
        }

        _scope = new ComboBox();
        foreach (var choice in scopes.Select(s => new Choice<DocScope>(s.Scope, s.Label)))
        {
            _scope.Items.Add(choice);
        }

        _order = new ComboBox();
        // The order of these two items matters: FieldChanged selects index 0 for month first and 1
        // for day first.
        _order.Items.Add(new ComboBoxItem { Content = "Month first (03/05/2024)",
            Tag = DateOrder.MonthFirst });
        _order.Items.Add(new ComboBoxItem { Content = "Day first (05/03/2024)",
            Tag = DateOrder.DayFirst });

        _format = new ComboBox();
        _format.Items.Add(CustomLabel);
        _custom = new TextBox { Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed };
        _orderHint = new TextBlock { Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
        _keepTime = new CheckBox { Content = "Keep the time where there is one",
            Margin = new Thickness(0, 6, 0, 0) };
        _excel = new CheckBox {
            Content = "Also read numbers as Excel dates (45692, with 5/3/2025 written beside it)",
            Margin = new Thickness(0, 10, 0, 0), IsChecked = true,
            ToolTip = "Excel keeps a date as a number of days since 30 Dec 1899, "
                + "so what was typed as 3/5/2025 can export as 45692. Where both "
                + "pattern and reading give the same day and month, the day first "
                + "reading is taken."
        };
        _toNew = new RadioButton { Content = "Write the converted dates into a new field",
            GroupName = "target", IsChecked = true, Margin = new Thickness(0, 2, 0, 0) };
        _newName = new TextBox { Text = "Converted date", Margin = new Thickness(22, 4, 0, 0) };
        _inPlace = new RadioButton { Content = "Replace what's in this field",
            GroupName = "target", Margin = new Thickness(0, 8, 0, 0) };
        _previewTitle = new TextBlock { Text = "What will change",
            Style = (Style)FindResource("SectionHeader"),
            Margin = new Thickness(0, 14, 0, 4) };
        _preview = new ListView { View = Lane.Grid(
            Lane.Column("Document", 170, w => ((Line)w).DocId),
            Lane.Column("Now", 150, w => ((Line)w).Before),
            Lane.Column("Becomes", 150, w => ((Line)w).After)), Height = 170 };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
        _ok = new Button { Content = "Convert", MinWidth = 110,
            Style = (Style)FindResource("Primary") };
        _timer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(400) };
        // Stopped first so that a burst of changes gives exactly one preview.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = Preview(); };

        _ok.Click += async (_, _) => await Apply();
        var cancel = new Button { Content = "Cancel", MinWidth = 90,
            IsCancel = true, Style = (Style)FindResource("Action"),
            Margin = new Thickness(10, 0, 0, 0) };
        // Both this and the Closing handler check _running, so the window can't be closed while
        // Apply's worker is still writing.
        cancel.Click += (_, _) => { if (!_running) Close(); };
        Closing += (_, e) => { if (_running) e.Cancel = true; };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpTopics.Show(this, HelpTopics.ConvertDates);
                e.Handled = true;
            }
        };

        // Initial selections are made before the SelectionChanged handlers below are attached, so
        // they raise no Changed; FieldChanged is then called once by hand.
        _scope.SelectedIndex = 0;
        _order.SelectedIndex = 0;
        _format.SelectedIndex = 0;
        // Picks the column matching start; when start is null or not listed, FirstOrDefault gives
        // null, IndexOf returns -1 and Math.Max turns that into the first field.
        _field.SelectedIndex = Math.Max(0, _field.Items.IndexOf(
            _field.Items.Cast<ColumnInfo>().FirstOrDefault(f =>
                f.Column == start?.Column)));
        FieldChanged();

        _field.SelectionChanged += (_, _) => FieldChanged();
        _scope.SelectionChanged += (_, _) => Changed();
        _toNew.Checked += (_, _) => Changed();
        _inPlace.Checked += (_, _) => Changed();
        _order.SelectionChanged += (_, _) => Changed();
        _format.SelectionChanged += (_, _) => Changed();
        _custom.TextChanged += (_, _) => Changed();
        _newName.TextChanged += (_, _) => Changed();
        _keepTime.Checked += (_, _) => Changed();
        _keepTime.Unchecked += (_, _) => Changed();
        _excel.Checked += (_, _) => Changed();
        _excel.Unchecked += (_, _) => Changed();
        // Like every call to Changed, this starts the preview timer only if IsInitialized is
        // already true.
        Changed();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 0, 24, 18), Children = { _ok, cancel } };
        DockPanel.SetDock(buttons, Dock.Bottom);
        Content = new DockPanel {
            Background = (Brush)FindResource("Canvas"),
            Children =
            {
                buttons,
                new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(24, 18, 24, 18), Content = new StackPanel {
                        Children =
                        {
                            Labeled("Convert the dates in", _field, 0),
                            Labeled("These documents", _scope, 8),
                            new TextBlock { Text = "Reading",
                                Style = (Style)FindResource("SectionHeader"),
                                Margin = new Thickness(0, 12, 0, 2) },
                            _order,
                            _orderHint,
                            _excel,
                            Labeled("Writing", _format, 12),
                            _custom,
                            _keepTime,
                            new StackPanel {
                                Margin = new Thickness(0, 4, 0, 0),
                                Children = { _toNew, _newName, _inPlace }
                            },
                            _previewTitle, _preview, _status
                }}}
            }
        };
    }

    /// <summary>
    /// Stacks a caption above a control, with top as the gap above the pair.
    /// </summary>
    private static StackPanel Labeled(string label, UIElement control, double top)
    {
        return new StackPanel { Margin = new Thickness(0, top, 0, 0),
            Children = { new TextBlock { Text = label,
                Margin = new Thickness(0, 0, 0, 4) }, control } };
    }

    private ColumnInfo? Field =>
        _field.SelectedItem as ColumnInfo;

    private DateOrder Order =>
        (DateOrder)((ComboBoxItem)_order.SelectedItem).Tag;

    /// <summary>
    /// A listed DateFormatChoice wins; any other selection, such as the custom label string, falls
    /// back to parsing the typed pattern, and a null from DateConverter.Custom is what Read reports
    /// as a bad pattern.
    /// </summary>
    private DateFormatChoice? Format =>
        _format.SelectedItem as DateFormatChoice ?? DateConverter.Custom(_custom.Text);

    /// <summary>
    /// Empty when no scope is selected, so previews and applies then see no rows.
    /// </summary>
    private IReadOnlyCollection<long> Rows =>
        _scope.SelectedItem is Choice<DocScope> c ? _scopes[c.Value] : [];

    /// <summary>
    /// Runs on each field change: resets the suggested field name and order hint, applies the
    /// date-field rule, then guesses the reading order from a sample.
    /// </summary>
    private void FieldChanged()
    {
        var f = Field;
        if (f == null)
        {
            // Reached when no field is selected; the method stops without sampling or starting a
            // preview.
            Show("This workspace has no text or date field to convert.", error: true);
            return;
        }

        _newName.Text = Unique(f.Name + " Converted");
        _orderHint.Text = "";
        // Date and date-time fields can only be written to a new field: replacing in place is
        // disabled and the new-field option is forced on.
        bool date = f.Type is FieldType.Date or FieldType.DateTime;
        _inPlace.IsEnabled = !date;
        if (date)
        {
            _toNew.IsChecked = true;
        }

        // Guess from a sample, and say what was guessed - an ambiguous
        // field (01/02/2024) can't be read one way or the other, so the
        // hint is the only way the user sees which reading was taken.
        // The grid is asked for only these rows rather than handed every
        // document in the workspace first.
        var sample = Rows.Take(5000).ToList();
        // Position of the field in Fields.All, used as the index into each row's Values array.
        int index = FieldIndex(_project, f.Name);
        // Non-string values, such as stored dates, become null through the as cast before they
        // reach GuessOrder.
        var guess = DateConverter.GuessOrder(_project.Grid
            .Rows(sample)
            .Select(r => ((object[])r.Values)[index] as string));
        // With no guess, the order selection is left as it was and the hint stays empty.
        if (guess is { } got)
        {
            _order.SelectedIndex = got == DateOrder.MonthFirst ? 0 : 1;
            _orderHint.Text = got == DateOrder.MonthFirst
                ? "These look month first."
                : "These look day first.";
        }
        Changed();
    }

    /// <summary>
    /// Appends a counter from 2 until no field has the name: with "Due Converted" taken, it tries
    /// "Due Converted 2", then "Due Converted 3".
    /// </summary>
    private string Unique(string name)
    {
        string candidate = name;
        for (int i = 2; _project.Fields.Find(candidate) != null; i++)
        {
            candidate = $"{name} {i}";
        }
        return candidate;
    }

    /// <summary>
    /// Every control change funnels through here: visibility and enabled states update at once, and
    /// the heavier preview is left to the timer.
    /// </summary>
    private void Changed()
    {
        if (!IsInitialized)
        {
            return;
        }
        _custom.Visibility = _format.SelectedItem as string == CustomLabel
            ? Visibility.Visible : Visibility.Collapsed;
        _newName.IsEnabled = _toNew.IsChecked == true;
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Case-insensitive search by name; returns -1 when no field matches.
    /// </summary>
    private static int FieldIndex(Project p, string name)
    {
        var list = p.Fields.All;
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Snapshot of the control values taken on the UI thread, so the worker code in Preview and
    /// Apply reads plain values instead of WPF controls, which only their own thread may touch.
    /// </summary>
    private sealed record Settings(string Source, FieldType SourceType,
        string? Target, DateOrder Order, DateFormatChoice Format,
        DateTimePart Time, bool Excel);

    /// <summary>
    /// Checks the field, then the pattern, then the new-field name, and returns null with the first
    /// problem found; an in-place write leaves Target null.
    /// </summary>
    private Settings? Read(out string? problem)
    {
        problem = null;
        var f = Field;
        if (f == null)
        {
            problem = "Pick a field.";
            return null;
        }
        if (Format == null)
        {
            problem = "Type a pattern with at least a year, month or day (for example yyyy-MM-dd).";
            return null;
        }
        string? target = null;
        if (_toNew.IsChecked == true)
        {
            target = _newName.Text.Trim();
            if (target.Length == 0)
            {
                problem = "Type a name for the new field.";
                return null;
            }
            // The trimmed name is the one checked here and later created by Apply.
            if (_project.Fields.Find(target) != null)
            {
                problem = "There's already a field with that name.";
                return null;
            }
        }
        return new Settings(f.Name, f.Type, target, Order, Format,
            _keepTime.IsChecked == true ? DateTimePart.Keep : DateTimePart.Drop,
            _excel.IsChecked == true);
    }

    /// <summary>
    /// Changes lists the rows to write, Unreadable the rows whose text couldn't be converted, and
    /// Blank counts null or whitespace values, which are skipped without being listed.
    /// </summary>
    private sealed record Plan(
        List<(long Row, string DocId, string Before, string After)> Changes,
        List<long> Unreadable, int Blank);

    /// <summary>
    /// Reads the rows in chunks and turns each source value into its new text on whichever thread
    /// calls it, touching only the Project passed in and never the window.
    /// </summary>
    private static Plan Work(Project p, Settings s,
        IReadOnlyCollection<long> rowIds, int previewLimit)
    {
        int index = FieldIndex(p, s.Source);
        var changes = new List<(long, string, string, string)>();
        var unreadable = new List<long>();
        int blank = 0;
        string after = null!;
        foreach (var chunk in rowIds.Chunk(Chunk))
        {
            foreach (var row in p.Grid.Rows(chunk))
            {
                var value = ((object[])row.Values)[index];
                string before;
                if (value is null || value is string text && string.IsNullOrWhiteSpace(text))
                {
                    blank++;
                    continue;
                }
                // A stored date has no time, so Write is told there is none; a date-time passes
                // whether its time of day is non-zero, so one at midnight counts as having no
                // time.
                if (value is DateOnly d)
                {
                    // For stored values the before text is in ISO form, which is what the preview
                    // shows under Now.
                    before = d.ToString("yyyy-MM-dd");
                    after = DateConverter.Write(d.ToDateTime(TimeOnly.MinValue),
                        s.Format, s.Time, false);
                }
                else if (value is DateTime t)
                {
                    before = t.ToString("yyyy-MM-dd HH:mm:ss");
                    after = DateConverter.Write(t, s.Format, s.Time,
                        t.TimeOfDay != TimeSpan.Zero);
                }
                else
                {
                    before = value.ToString()!;
                    // Text is parsed with the chosen order and, when the box is ticked, as an
                    // Excel day number; a failure lists the row and writes nothing for it.
                    if (!DateConverter.TryConvert(before, s.Order, s.Excel,
                        s.Format, s.Time, out after))
                    {
                        unreadable.Add(row.RowId);
                        continue;
                    }
                }
                // Writing a date back as it was read is not a change,
                // unless it goes into a new field.
                if (s.Target != null || after != before)
                {
                    // Into a new field every readable row is written, so the new field is filled
                    // wherever the source held a date.
                    changes.Add((row.RowId, row.DocId, before, after));
                }
            }
        }
        return new Plan(changes, unreadable, blank);
    }

    /// <summary>
    /// Computes the plan on a worker thread and shows up to 500 changes with a summary; it never
    /// writes.
    /// </summary>
    private async Task Preview()
    {
        // Taken before any await, so a later call that starts while this one's worker runs makes
        // this number stale.
        int version = ++_version;
        // OK stays off until a preview with changes succeeds; after a validation problem or a
        // caught error it stays disabled.
        _ok.IsEnabled = false;
        var s = Read(out string? problem);
        if (s == null)
        {
            Show(problem!, error: true);
            _preview.ItemsSource = null;
            return;
        }
        Show("Working out what will change…");
        // Rows and the file path are captured here on the UI thread, because the lambda below must
        // not read controls.
        IReadOnlyCollection<long> rows = Rows;
        string path = _project.FilePath;
        try
        {
            var plan = await Task.Run(() =>
            {
                // A separate connection opened for this run and disposed when it ends, so the
                // window's Project isn't used from the worker thread.
                using var p = Project.Open(path);
                return Work(p, s, rows, 500);
            });
            if (version != _version)
            {
                return;
            }
            // Only the first 500 changes are listed; the title and status still give the full
            // count.
            _preview.ItemsSource = plan.Changes.Take(500).Select(c => new Line(
                c.DocId, c.Before ?? "", c.After)).ToList();
            _previewTitle.Text = plan.Changes.Count > 500
                ? $"What will change (first 500 of {plan.Changes.Count:N0} shown)"
                : "What will change";
            var said = new List<string> {
                plan.Changes.Count == 0
                    ? "Nothing would change."
                    : FilterText.Count(plan.Changes.Count, "date") + " will be rewritten."
            };
            if (plan.Unreadable.Count > 0)
            {
                said.Add(FilterText.Count(plan.Unreadable.Count, "value")
                    + " couldn't be read as a date and will be left as "
                    + "they are.");
            }
            Show(string.Join(" ", said));
            // _running is checked because a preview can finish while Apply is writing.
            _ok.IsEnabled = plan.Changes.Count > 0 && !_running;
            _ok.Content = plan.Changes.Count > 0
                ? "Convert " + FilterText.Count(plan.Changes.Count, "date")
                : "Convert";
        }
        catch (Exception x) when (x is ArgumentException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Errors from a stale preview are dropped just like its results.
            if (version == _version)
            {
                Show("The dates couldn't be read. " + x.Message, error: true);
            }
        }
    }

    public sealed record Line(string DocId, string Before, string After);

    /// <summary>
    /// Validates again rather than trusting the last preview, since the controls may have changed
    /// after the timer fired.
    /// </summary>
    private async Task Apply()
    {
        var s = Read(out string? problem);
        if (s == null)
        {
            Show(problem!, error: true);
            return;
        }
        IReadOnlyCollection<long> rows = Rows;
        string path = _project.FilePath;
        _running = true;
        _ok.IsEnabled = false;
        Show("Converting…");
        try
        {
            if (s.Target != null)
            {
                // Added before the write, so the write itself - which is
                // atomic - names a field that exists.
                _project.Fields.Add(s.Target, FieldType.Text, false);
                // Set as soon as the field exists, so it stays true even if the conversion then
                // fails.
                AddedField = true;
            }
            var (result, unreadable) = await Task.Run(() =>
            {
                using var p = Project.Open(path);
                // Work runs again here instead of reusing the preview's plan, so the write
                // reflects the rows as they are at this moment.
                var plan = Work(p, s, rows, 0);
                string field = s.Target ?? s.Source;
                // In-place writes go back to the source field; otherwise every change goes to the
                // new field, as its After text.
                var list = plan.Changes
                    .Select(c => (c.Row, field, (object?)c.After))
                    .ToList();
                // With nothing to write, SetCells isn't called and the result is null.
                return (list.Count == 0 ? null
                    : p.Edits.SetCells(list, "Converted dates in " + s.Source, true),
                    plan.Unreadable);
            });
            Result = result!;
            Unreadable = unreadable;
            if (unreadable.Count > 0)
            {
                // Only the answer is taken here: the documents are checked
                // once the window has closed, since a tab's view changes
                // with the current selection.
                CheckUnreadable = IdDialog.Show(this, IdDialogKind.Information,
                    "Some values weren't dates",
                    FilterText.Count(unreadable.Count, "document") + " had a "
                        + "value that couldn't be read as a date, so it was left "
                        + "as it is. Check those documents so you can look at "
                        + "them?",
                    "Check them", cancel: "Not now") == IdDialogChoice.Primary;
            }
            // Cleared before DialogResult is set, because setting it closes the window and the
            // Closing handler cancels the close while _running is true.
            _running = false;
            DialogResult = true;
        }
        catch (Exception x) when (x is ArgumentException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The window stays open with OK enabled again, so the settings can be changed and the
            // conversion retried.
            Show("The dates weren't converted. " + x.Message, error: true);
            _ok.IsEnabled = true;
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Status line shared by preview and apply; a null message shows as empty, and errors use the
    /// Danger brush.
    /// </summary>
    private void Show(string message, bool error = false)
    {
        _status.Text = message ?? "";
        _status.Foreground = (Brush)FindResource(
            error ? "Danger" : "TextStrong");
    }
}
