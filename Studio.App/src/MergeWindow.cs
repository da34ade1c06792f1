/*
 * Shows each change in a returned review package as a grid row, with a tick box choosing whether
 * the reviewer's value is taken, then applies those choices to the project. The tick boxes and the
 * two bulk buttons only set ItemRow.UseTheirs. Nothing reaches the project until Merge builds a
 * new plan from the ticks and passes it to PrivilegeLogMerge.Apply. On success Summary holds a
 * count line and the dialog closes with DialogResult true; on a caught failure the problem is
 * shown and the window stays open.
 */
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Studio.App;

sealed class MergeWindow : Window
{
    /// <summary>
    /// Stays empty until a merge succeeds.
    /// </summary>
    public string Summary { get; private set; } = "";
    readonly List<ItemRow> _rows;

    public MergeWindow(Project project, MergePlan plan)
    {
        ToolUi.Setup(this, "Bring back the review", 1060);
        ResizeMode = ResizeMode.CanResize;
        _rows = plan.Items.Select(i => new ItemRow
        {
            Item = i,
            // Where both sides changed a field, the plan's choice stands and what's here is kept
            // without one; changes where only one side moved are taken as they stand.
            UseTheirs = i.Action != MergeAction.BothChanged || i.UseTheirs == true
        }).ToList();
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            Height = 380,
            ItemsSource = _rows,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeaderWidth = 0
        };
        grid.Columns.Add(TextColumn("Row or person", nameof(ItemRow.Label), 120));
        grid.Columns.Add(TextColumn("Field", nameof(ItemRow.Field), 100));
        grid.Columns.Add(TextColumn("What happened", nameof(ItemRow.What), 130));
        grid.Columns.Add(TextColumn("Here", nameof(ItemRow.Mine), 250, wrap: true));
        grid.Columns.Add(TextColumn("Reviewer's", nameof(ItemRow.Theirs), 250, wrap: true));
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Use reviewer's",
            Binding = new Binding(nameof(ItemRow.UseTheirs)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = 96
        });
        grid.Columns.Add(TextColumn("Changed by", nameof(ItemRow.Who), 150));
        var conflicts = plan.Conflicts;
        var card = new StackPanel { Margin = new Thickness(18) };
        card.Children.Add(ToolUi.Note($"{plan.Package.ReturnedBy} sent back package "
            + $"{OfflinePackages.Short(plan.Package.PackageId)} with {plan.Items.Count:N0} change"
            + $"{(plan.Items.Count == 1 ? "" : "s")}"
            + (conflicts > 0 ? $"; {conflicts:N0} of them are fields that were also changed here since it was sent."
                + " Untick Use reviewer's to keep what's here." : ".")
            + " Every change is recorded with who made it and on which computer."));
        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
        toggles.Children.Add(ToolUi.Button("Use the reviewer's for all", (_, _) =>
        {
            foreach (var row in _rows) row.UseTheirs = true;
            // ItemRow raises no change notifications, so the grid must be refreshed to redraw tick
            // boxes set in code.
            grid.Items.Refresh();
        }));
        toggles.Children.Add(ToolUi.Button("Keep what's here where both changed", (_, _) =>
        {
            // Only conflict rows are cleared; ticks on one-sided changes are left as they are.
            foreach (var row in _rows.Where(r => r.IsConflict)) row.UseTheirs = false;
            grid.Items.Refresh();
        }));
        card.Children.Add(toggles);
        card.Children.Add(grid);
        card.Children.Add(LogUi.Buttons(LogUi.Ok("Merge", (_, _) =>
        {
            // Ends any pending cell edit so the last tick box change is in the rows before they
            // are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Conflicts always stay in the plan, carrying the row's choice, so Apply can count
            // both outcomes; unticked one-sided changes are dropped. The First lookup runs only
            // for non-conflict items, which pass through uncopied, so ReferenceEquals finds their
            // row. For example, an unticked addition, a ticked reviewer change and an unticked
            // conflict leave two items: the change, and the conflict with UseTheirs false.
            var decided = plan with
            {
                Items = _rows.Select(r => r.Item.Action == MergeAction.BothChanged
                    ? r.Item with { UseTheirs = r.UseTheirs } : r.Item)
                    .Where(i => i.Action == MergeAction.BothChanged
                        || _rows.First(r => ReferenceEquals(r.Item, i)).UseTheirs).ToArray()
            };
            try
            {
                var result = PrivilegeLogMerge.Apply(project, decided);
                // The conflict clause appears only when at least one conflict was settled either
                // way.
                Summary = $"{result.FieldsTaken:N0} fields taken from the reviewer, {result.RowsAdded:N0} rows and "
                    + $"{result.PeopleAdded:N0} people added"
                    + (result.ConflictsTheirs + result.ConflictsMine > 0
                        ? $"; where both changed a field, the reviewer's was used {result.ConflictsTheirs:N0} times "
                          + $"and yours kept {result.ConflictsMine:N0} times."
                        : ".");
                DialogResult = true;
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
            {
                // Other exception types propagate. For these three the dialog result stays unset,
                // so the user can retry or cancel.
                LogUi.Problem(this, "The review couldn't be merged", e);
            }
        }), LogUi.Cancel(this, "Cancel")));
        Content = card;
    }

    /// <summary>
    /// The column is read-only. With wrap, long text wraps inside the cell instead of being
    /// clipped.
    /// </summary>
    internal static DataGridTextColumn TextColumn(string header, string path, double width, bool wrap = false)
    {
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width, IsReadOnly = true };
        if (wrap)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            column.ElementStyle = style;
        }
        return column;
    }

    public sealed class ItemRow
    {
        public required MergeItem Item { get; init; }
        public string Label => Item.Label;
        public string Field => Item.Field;
        /// <summary>
        /// An added item has no value here, so its Here cell is blank.
        /// </summary>
        public string Mine => Item.Action == MergeAction.Added ? "" : Item.Mine;
        public string Theirs => Item.Theirs;
        /// <summary>
        /// Any action other than BothChanged or Added is shown as a reviewer change.
        /// </summary>
        public string What => Item.Action switch
        {
            MergeAction.BothChanged => "Both changed it",
            MergeAction.Added => "Added by the reviewer",
            _ => "Reviewer changed it"
        };
        /// <summary>
        /// Blank when no author is recorded.
        /// </summary>
        public string Who => Item.ChangedBy.Length == 0 ? "" : Item.ChangedBy + " on " + Item.Machine;
        public bool IsConflict => Item.Action == MergeAction.BothChanged;
        public bool UseTheirs { get; set; }
    }
}
