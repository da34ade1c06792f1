/*
 * Lets the user change one field across many documents in a single step, by picking an editable
 * field, an action that depends on the field's type, a value and a scope of document rows. Each
 * change to the settings restarts a 400 ms timer whose tick runs Preview. Preview builds a
 * BatchUpdate, opens a separate copy of the project file on a worker thread and runs Edits.Apply
 * with the flag false to fill the list of changes. Apply_Click makes the same call with the flag
 * true and closes the window with the EditResult. _version drops stale previews, and _running
 * blocks closing and cancelling while an update runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// Changes one field on many documents at once, without a separate edit per document.
/// </summary>
public partial class BatchUpdateWindow : Window
{
    /// <summary>
    /// One line of the preview list, with the before and after values passed through
    /// FilterText.Show for display.
    /// </summary>
    public sealed record Row(string DocId, string Field, string Before, string After)
    {
        public static Row From(EditPreview p) => new(p.DocId, p.FieldName, FilterText.Show(p.Before), FilterText.Show(p.After));
    }

    private readonly Project _project;
    /// <summary>
    /// Maps each scope to its document row ids; ToDictionary throws if two scopes share a key.
    /// </summary>
    private readonly IReadOnlyDictionary<DocScope, IReadOnlyCollection<long>> _scopes;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The list bound to FieldCombo; NewField_Click appends to it, so it must stay the same
    /// instance as the ItemsSource.
    /// </summary>
    private List<ColumnInfo> _fields = [];
    /// <summary>
    /// Raised by every Preview call, so a preview that finishes after a newer one has started can
    /// tell it is stale.
    /// </summary>
    private int _version;
    /// <summary>
    /// True while Apply_Click runs; Closing, Cancel_Click and the apply button check it.
    /// </summary>
    private bool _running;

    public BatchUpdateWindow(Project project, IReadOnlyList<ColumnInfo> columns, ColumnInfo? start,
        IReadOnlyList<(DocScope Scope, string Label, IReadOnlyCollection<long> Rows)> scopes)
    {
        InitializeComponent();
        _project = project;
        _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
        // One-shot debounce: the tick stops the timer before previewing, so each restart gives at
        // most one preview.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = Preview(); };
        _scopes = scopes.ToDictionary(s => s.Scope, s => s.Rows);

        // Only editable columns can be targets, while any column with a Field can be a copy
        // source.
        List<ColumnInfo> fields = [.. columns.Where(c => c.CanEdit)];
        _fields = fields;
        FieldCombo.ItemsSource = fields;
        SourceCombo.ItemsSource = columns.Where(c => c.Field is not null).ToList();
        ScopeCombo.ItemsSource = scopes.Select(s => new Choice<DocScope>(s.Scope, s.Label)).ToList();
        // With no scopes nothing is selected, and Rows then yields an empty collection.
        ScopeCombo.SelectedIndex = 0;
        SeparatorBox.ItemsSource = new[] { " ", "; ", ", ", " - ", " | " };
        SeparatorBox.Text = " ";
        // Opens on the caller's column when it is editable, otherwise on the first editable field.
        FieldCombo.SelectedItem = fields.FirstOrDefault(f => f.Column == start?.Column) ?? fields.FirstOrDefault();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { Help_Click(this, e); e.Handled = true; }
        };
        Loaded += (_, _) => ValueBox.Focus();
        // Refuses to close mid-update, so the window can't go away while the worker thread is
        // writing.
        Closing += (_, e) => { if (_running) e.Cancel = true; };
    }

    public EditResult? Result { get; private set; }

    /// <summary>True when a new field was created here, so the main window can reload.</summary>
    public bool AddedField { get; private set; }

    private ColumnInfo? Field => FieldCombo.SelectedItem as ColumnInfo;
    private BatchAction? Action => (ActionCombo.SelectedItem as Choice<BatchAction>)?.Value;

    /// <summary>
    /// Rebuilds the action list for the new field's type. Set always comes first, text types add
    /// append and prepend, choice types add the three choice actions, and copy and clear end the
    /// list. It then resets the action and value and refreshes the rest of the form.
    /// </summary>
    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (Field is not { } field) return;
        List<Choice<BatchAction>> actions =
        [
            new(BatchAction.Set, "Set it to a value"),
        ];
        if (field.Type.IsText())
        {
            actions.Add(new(BatchAction.Append, "Add text after what's there"));
            actions.Add(new(BatchAction.Prepend, "Add text before what's there"));
        }
        if (field.Type.IsChoice())
        {
            actions.Add(new(BatchAction.AppendChoice, "Add choices"));
            actions.Add(new(BatchAction.RemoveChoice, "Remove choices"));
            actions.Add(new(BatchAction.RenameChoice, "Rename a choice"));
        }
        actions.Add(new(BatchAction.CopyField, "Copy each document's value from another field"));
        actions.Add(new(BatchAction.Clear, "Clear it (make it blank)"));
        ActionCombo.ItemsSource = actions;
        ActionCombo.SelectedIndex = 0;

        // A list of known choices, when there is one, otherwise a free value.
        ValueBox.ItemsSource = field.Type == FieldType.YesNo ? (IReadOnlyList<string>)new[] { "Yes", "No" }
            : field.Type.IsChoice() ? _project.Fields.Choices(field.Name) : null;
        ValueBox.Text = "";
        Settings_Changed(sender, e);
    }

    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the work until the window is initialized, since selection changes can fire during
        // setup.
        if (!IsInitialized) return;
        if (Field is not { } field) return;
        if (Action is not { } action) return;

        ValueRow.Visibility = action is BatchAction.Clear or BatchAction.CopyField
            ? Visibility.Collapsed : Visibility.Visible;
        SourceRow.Visibility = action == BatchAction.CopyField ? Visibility.Visible : Visibility.Collapsed;
        RenameRow.Visibility = action == BatchAction.RenameChoice ? Visibility.Visible : Visibility.Collapsed;
        bool joining = action is BatchAction.Append or BatchAction.Prepend;

        // The separator is only used when text is joined.
        SeparatorPanel.Visibility = joining ? Visibility.Visible : Visibility.Collapsed;
        // Zero widths make the grid close up the separator column, instead of leaving an empty
        // gap.
        SeparatorColumn.Width = new GridLength(joining ? 130 : 0);
        SeparatorGap.Width = new GridLength(joining ? 14 : 0);

        // The point of each action is stated next to it, instead of in a sentence somewhere else.
        ValueLabel.Text = action switch
        {
            BatchAction.Append or BatchAction.Prepend => "Text to add",
            BatchAction.AppendChoice => "Choices to add",
            BatchAction.RemoveChoice => "Choices to remove",
            BatchAction.RenameChoice => "Choice to rename",
            _ => "New value",
        };
        // The checks run in order, so the action wins over the type: Append on a MultiChoice field
        // gets the semicolon hint, not a type hint.
        ValueHint.Text = action == BatchAction.RenameChoice
            ? "Every document with this choice gets the new name instead."
            : (action is BatchAction.AppendChoice or BatchAction.RemoveChoice || field.Type == FieldType.MultiChoice)
              ? "Separate several choices with semicolons."
            : field.Type == FieldType.Date ? "A date, for example 03/31/2024. Leave empty to make it blank."
            : field.Type == FieldType.DateTime ? "A date and time, for example 03/31/2024 14:05."
            : field.Type == FieldType.YesNo ? "Yes or No."
            : field.Type is FieldType.Integer or FieldType.Decimal ? "A number."
            : "";

        // Stop then Start resets the countdown, so fast typing gives one preview 400 ms after the
        // last change.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Checks the form and returns null with a message in problem when it is incomplete. Set parses
    /// the text month-first with ';' between list items, so "03/31/2024" reads as March 31. Clear
    /// and CopyField leave Value null. SourceField and Separator are always taken from their boxes,
    /// whatever the action.
    /// </summary>
    private BatchUpdate? Build(out string? problem)
    {
        problem = null;
        if (Field is not { } field || Action is not { } action) { problem = "Pick a field."; return null; }

        string text = ValueBox.Text ?? "";
        object? value = null;
        switch (action)
        {
            case BatchAction.Set:
                if (!ValueParser.TryParse(field.Type, text, DateOrder.MonthFirst, ';', out value, out problem)) return null;
                break;
            case BatchAction.Append or BatchAction.Prepend
                 or BatchAction.AppendChoice or BatchAction.RemoveChoice:
                if (text.Trim().Length == 0) { problem = "Type the text to use."; return null; }
                value = text;
                break;
            case BatchAction.CopyField:
                if (SourceCombo.SelectedItem is not ColumnInfo) { problem = "Pick the field to copy from."; return null; }
                break;
            case BatchAction.RenameChoice:
                if (text.Trim().Length == 0) { problem = "Pick the choice to rename."; return null; }
                if ((RenameBox.Text ?? "").Trim().Length == 0) { problem = "Type the new name for the choice."; return null; }
                // The choice name is trimmed, so stray spaces around it don't stop it matching.
                value = text.Trim();
                break;
        }

        return new BatchUpdate
        {
            FieldName = field.Name,
            Action = action,
            Value = value,
            SourceField = (SourceCombo.SelectedItem as ColumnInfo)?.Name,
            Separator = SeparatorBox.Text ?? " ",
            RenameTo = action == BatchAction.RenameChoice ? (RenameBox.Text ?? "").Trim() : null,
        };
    }

    /// <summary>
    /// Empty when no scope is selected, so a preview then covers nothing.
    /// </summary>
    private IReadOnlyCollection<long> Rows =>
        ScopeCombo.SelectedItem is Choice<DocScope> s ? _scopes[s.Value] : [];

    private bool WithFamilies => FamilyCheck.IsChecked == true;

    /// <summary>
    /// With families on, Grid.WithFamilies widens the chosen rows before the edit is applied.
    /// </summary>
    private static IReadOnlyCollection<long> Expand(Project p, IReadOnlyCollection<long> rows, bool families) =>
        families ? p.Grid.WithFamilies(rows) : rows;

    private void NewField_Click(object sender, RoutedEventArgs e)
    {
        // The check rejects blank names and names Fields.Find already knows, comparing the trimmed
        // text.
        string? name = IdDialog.Ask(this, "New field", "Name of the new text field:", "", "Add",
            text => text.Trim().Length == 0 ? "Type a name."
                : _project.Fields.Find(text.Trim()) is { } ? "There's already a field with that name."
                : null);
        if (name is null) return;

        // The field is added to the project at once; AddedField tells the caller to reload even if
        // the update is then cancelled.
        Field field = _project.Fields.Add(name.Trim(), FieldType.Text);
        AddedField = true;
        ColumnInfo added = new(GridColumn.Field(field.Name), FieldType.Text, field);
        _fields.Add(added);
        // Resetting ItemsSource to null forces the combo to re-read the list, because a List
        // raises no change events.
        FieldCombo.ItemsSource = null;
        FieldCombo.ItemsSource = _fields;
        FieldCombo.SelectedItem = added;
        ValueBox.Focus();
    }

    // ............... the changes the values would make, before anything is written ...............

    private async Task Preview()
    {
        // Captures this run's number; a later call raises _version, and this one then leaves the
        // UI alone.
        int version = ++_version;
        BatchUpdate? update = Build(out string? problem);
        // Stays disabled until a successful preview enables it again.
        ApplyButton.IsEnabled = false;
        if (update is null) { Show(problem ?? "", error: true); PreviewList.ItemsSource = null; return; }

        Show("Working out what will change…");
        // Inputs are read on the UI thread, since the worker thread must not touch the controls.
        var rows = Rows;
        bool families = WithFamilies;
        string path = _project.FilePath;
        try
        {
            (EditResult result, int rule) = await Task.Run(() =>
            {
                // Each run opens and disposes its own Project from the file path, rather than
                // sharing the window's instance.
                using var copy = Project.Open(path);
                var chosen = Expand(copy, rows, families);
                // Also returns how many documents were in scope after family expansion, for the
                // count of unchanged ones.
                return (copy.Edits.Apply(update, chosen, false, 500, null), chosen.Count);
            });
            if (version != _version) return;

            PreviewList.ItemsSource = result.Preview.Select(Row.From).ToList();
            PreviewTitle.Text = result.Values > result.Preview.Count
                ? $"What will change (first {result.Preview.Count:N0} shown)" : "What will change";

            // For example, 120 documents in scope with 45 changing gives 75 that already match.
            long unchanged = rule - result.Documents;

            // Say how many documents change in words, then what it means for the values.
            Show(result.Values == 0
                ? "Nothing would change: every document already has that."
                : FilterText.Count(result.Documents, "document") + " will change"
                  + (unchanged > 0 ? $"; {unchanged:N0} already match." : "."));

            // The apply button says what it does, now that it's known how many documents that is.
            ApplyButton.IsEnabled = result.Values > 0 && !_running;
            ApplyButton.Content = result.Values > 0 ? "Update " + FilterText.Count(result.Documents, "document") : "Update";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or SqliteException)
        {
            // Errors are shown only for the latest preview.
            if (version == _version) Show(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Builds the update again rather than reusing the preview, so it applies whatever the form
    /// holds now.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        BatchUpdate? update = Build(out string? problem);
        if (update is null) { Show(problem ?? "", error: true); return; }

        var rows = Rows;
        bool families = WithFamilies;
        string path = _project.FilePath;
        _running = true;
        ApplyButton.IsEnabled = false;
        Show("Updating…");
        try
        {
            Result = await Task.Run(() =>
            {
                using var copy = Project.Open(path);
                // Same call as the preview, but with the flag true and a count of 200 instead of
                // 500.
                return copy.Edits.Apply(update, Expand(copy, rows, families), true, 200, null);
            });
            // Cleared before DialogResult is set, because the Closing handler cancels the close
            // while _running is true.
            _running = false;
            // Setting DialogResult closes the window, and the caller then reads Result.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or SqliteException)
        {
            Show("Nothing was changed. " + ex.Message, error: true);
            // The button is enabled again so the user can retry after changing the settings.
            ApplyButton.IsEnabled = true;
        }
        finally { _running = false; }
    }

    private void Show(string message, bool error = false)
    {
        StatusText.Text = message ?? "";
        // Both brushes come from the window's resources, and FindResource throws if a key is
        // missing.
        StatusText.Foreground = error ? (Brush)FindResource("Danger") : (Brush)FindResource("TextStrong");
    }

    /// <summary>
    /// Cancel does nothing during an update, matching the Closing handler.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { if (!_running) DialogResult = false; }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(this, HelpTopics.BatchUpdate);
}
