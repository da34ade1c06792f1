/*
 * Manages the value list of a choice field, showing how many documents use each value. Fill
 * reloads the usage tallies from ChoiceEdits after every edit, rebuilds the list and can reselect
 * values by name without regard to case. Rename, Merge and Delete all go through Run, which calls
 * ChoiceEdits.Replace with the selected values and a target value, or null to delete. Add, Move
 * and SortAz write to the project's field definitions directly. Changed records whether any edit
 * went through, and the Close button hands it back as DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Edits the allowed values of a choice field: rename, merge, delete, add and
/// reorder them, with how many documents use each value.
/// </summary>
internal sealed class ChoicesWindow : Window
{
    /// <summary>True once something was changed.</summary>
    public bool Changed { get; private set; }

    private readonly Project _project;
    private readonly Field _field;

    private readonly ListBox _list = new() { Height = 300, SelectionMode = SelectionMode.Extended };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        Foreground = ToolUi.Muted,
    };

    /// <summary>
    /// The latest tallies in display order, rebuilt together with _list.Items in Fill. Merge,
    /// Delete, Move and SortAz read values and counts from here.
    /// </summary>
    private List<TallyItem> _items = new();

    public ChoicesWindow(Project project, Field field)
    {
        _project = project;
        _field = field;

        ToolUi.Setup(this, "Choices of " + field.Name, 560);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(ToolUi.Note(
            "Each value with how many documents use it. Renaming, merging and deleting " +
            "change every document that uses the value, and can be undone with Undo. " +
            "The order here is the order the cell drop-down lists them in."));

        var body = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var side = new StackPanel { Width = 130, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(side, Dock.Right);

        Btn("Rename…",   (_, _) => Rename(), "Give the selected value a new name on every document.");
        Btn("Merge…",    (_, _) => Merge(),  "Select two or more values to turn them into one.");
        Btn("Delete",    (_, _) => Delete(), "Take the selected values off every document.");
        Btn("Add…",      (_, _) => Add(),    "Add a value to the list without putting it on any document.");
        // The step passed to Move is -1 for up and +1 for down.
        Btn("Move up",   (_, _) => Move(-1), "");
        Btn("Move down", (_, _) => Move(1),  "");
        Btn("A to Z",    (_, _) => SortAz(), "List the values alphabetically.");

        body.Children.Add(side);
        body.Children.Add(_list);
        panel.Children.Add(body);
        panel.Children.Add(_status);

        // The owner gets true only if at least one edit succeeded.
        var close = ToolUi.Button("Close", (_, _) => DialogResult = Changed);
        close.IsCancel = true;
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(close);

        Content = panel;
        Fill();

        // Adds a full-width button with a tooltip to the side column captured from the
        // constructor.
        Button Btn(string text, RoutedEventHandler click, string tip)
        {
            var b = ToolUi.Button(text, click);
            b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.ToolTip = tip;
            side.Children.Add(b);
            return b;
        }
    }

    private void Fill(IEnumerable<string>? select = null)
    {
        _items = ChoiceEdits.Usage(_project, _field.Name).ToList();
        _list.Items.Clear();

        // Content shows the value and its count, such as "Red   (1,204)" with the current
        // culture's digit grouping. Tag keeps the bare value, which is used for selection and
        // edits.
        foreach (var item in _items)
            _list.Items.Add(new ListBoxItem
            {
                Content = $"{item.Value}   ({item.Count:N0})",
                Tag = item.Value as string,
            });

        if (select is not null)
        {
            // Reselection ignores case, so after renaming "red" to "Red" the renamed entry is
            // selected again.
            var wanted = new HashSet<string>(select, StringComparer.OrdinalIgnoreCase);
            foreach (ListBoxItem li in _list.Items)
                if (wanted.Contains((string)li.Tag!)) _list.SelectedItems.Add(li);
        }

        // Run replaces this count with a description of the edit it just made.
        _status.Text = _items.Count == 1 ? "1 value" : $"{_items.Count:N0} values";
    }

    private List<string> Selected() =>
        _list.SelectedItems.Cast<ListBoxItem>().Select(i => (string)i.Tag!).ToList();

    /// <summary>
    /// Changed is set and the list reloaded only after Replace returns. The list then selects the
    /// target value when there is one. If one of the three caught exception types is thrown, the
    /// list is not refreshed.
    /// </summary>
    private void Run(IReadOnlyCollection<string> from, string? to, string done)
    {
        try
        {
            var edit = ChoiceEdits.Replace(_project, _field.Name, from, to, true);
            Changed = true;
            Fill(to is null ? null : new[] { to });
            _status.Text = done + ": " + edit.Describe();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "That change wasn't made",
                "Nothing was changed.", details: ex.Message);
        }
    }

    private void Rename()
    {
        var sel = Selected();
        // Renaming needs exactly one selected value.
        if (sel.Count != 1) { _status.Text = "Select one value to rename."; return; }

        var name = IdDialog.Ask(this, "Rename the value",
            "New name for “" + sel[0] + "”:", initial: sel[0], primary: "Rename");
        // Blank answers and names unchanged after trimming do nothing. The comparison is
        // case-sensitive, so a case-only rename such as "red" to "Red" goes ahead.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == sel[0]) return;
        Run(sel, name, "Renamed");
    }

    private void Merge()
    {
        var sel = Selected();
        if (sel.Count < 2) { _status.Text = "Select two or more values to merge (Ctrl+click)."; return; }

        // The most used value is a sensible default
        var most = _items.Where(i => sel.Contains((string)i.Value!)).OrderByDescending(i => i.Count)
                        .First().Value as string;

        // The prompt starts with the selected value used by the most documents. Ties go to the one
        // earlier in _items, because OrderByDescending is stable. If that value isn't a string,
        // the first selected value is used instead.
        var name = IdDialog.Ask(this, "Merge the values",
            $"Turn the {sel.Count} selected values into this one:", initial: most ?? sel[0],
            primary: "Merge");
        // The merged name may be one of the selected values or a new one.
        if (string.IsNullOrWhiteSpace(name)) return;
        Run(sel, name, "Merged");
    }

    private void Delete()
    {
        var sel = Selected();
        if (sel.Count == 0) { _status.Text = "Select the values to delete."; return; }

        // Adds up the document counts of the selected values. For example, 3 and 0 give 3 and a
        // warning, while a total of 0 deletes without asking.
        long uses = _items.Where(i => sel.Contains((string)i.Value!)).Sum(i => i.Count);
        if (uses > 0 && IdDialog.Show(this, IdDialogKind.Warning, "Delete these values?",
                $"They'll be taken off {uses:N0} documents. Undo brings them back.",
                primary: "Delete", cancel: "Cancel") != IdDialogChoice.Primary)
            return;

        // A null target tells Replace to remove the values.
        Run(sel, null, "Deleted");
    }

    private void Add()
    {
        var name = IdDialog.Ask(this, "Add a value", "The new value:", initial: "", primary: "Add");
        if (string.IsNullOrWhiteSpace(name)) return;

        // Adding bypasses ChoiceEdits and touches no documents. Fill then reselects the trimmed
        // text, matching it without regard to case.
        _project.Fields.AddChoice(_field.Name, name);
        Changed = true;
        Fill(new[] { name.Trim() });
    }

    private void Move(int by)
    {
        var sel = Selected();
        // Moving needs exactly one selected value.
        if (sel.Count != 1) return;

        var order = _items.Select(i => (string)i.Value!).ToList();
        int at = order.FindIndex(o => o.Equals(sel[0], StringComparison.OrdinalIgnoreCase));
        int to = at + by;
        // Stops when the value is missing or the step leaves the list. For example, Move up on the
        // first value gives to = -1 and does nothing.
        if (at < 0 || to < 0 || to >= order.Count) return;

        (order[at], order[to]) = (order[to], order[at]);
        // The whole reordered list is written back, not just the two swapped entries.
        _project.Fields.SetChoiceOrder(_field.Name, order);
        Changed = true;
        Fill(sel);
    }

    private void SortAz()
    {
        _project.Fields.SetChoiceOrder(_field.Name,
            _items.Select(i => (string)i.Value!).OrderBy(v => v, Studio.Core.NaturalOrder.Instance).ToList());
        Changed = true;
        Fill(Selected());
    }
}
