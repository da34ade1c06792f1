/*
 * Previews and then performs converting an existing field to another type. The constructor builds
 * a type picker that leaves out the field's current type, a date-order picker, a summary line and
 * a list of problem values, and ends with one Preview call. After that, changing either picker
 * runs Preview again, which asks FieldTypeChange for counts and problem rows. Apply runs the same
 * preview again for a fresh count and asks for confirmation only when some values won't convert.
 * It then calls FieldTypeChange.Apply and closes with DialogResult true when that succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.App;

/// <summary>
/// Changes a field's type once it already holds values. Lists the values that
/// won't convert, with how many documents hold each, before anything is changed.
/// </summary>
internal sealed class ChangeTypeWindow : Window
{
    /// <summary>True once the type has been changed.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Candidate target types. The constructor skips whichever one equals the field's current type,
    /// so the picker never offers a change to the same type.
    /// </summary>
    private static readonly FieldType[] Types =
    {
        FieldType.Text, FieldType.Number, FieldType.Date,
        FieldType.Choice, FieldType.YesNo,
    };

    private readonly Project _project;
    private readonly Field _field;

    private readonly ComboBox _type = new() { Width = 220 };
    /// <summary>
    /// Its Tag is a DateOrder that goes to every preview and to Apply. The picker is shown whatever
    /// new type is picked.
    /// </summary>
    private readonly ComboBox _order = new() { Width = 220 };
    private readonly TextBlock _summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 14, 0, 6),
        FontWeight = FontWeights.SemiBold,
    };
    /// <summary>
    /// Shows result.Problems, one row per value. The columns bind to each row's Value, Count and
    /// Reason properties.
    /// </summary>
    private readonly ListView _problems = new() { Height = 200 };
    private readonly Button _ok;

    public ChangeTypeWindow(Project project, Field field)
    {
        _project = project;
        _field = field;

        ToolUi.Setup(this, "Change the type of " + field.Name, 620);

        var panel = new StackPanel { Margin = new Thickness(18) };

        panel.Children.Add(ToolUi.Note(
            $"{field.Name} holds {field.Type.DisplayName()} values now. Pick the new type to see " +
            "which values convert. Values that don't fit are left blank."));

        // The new type
        var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        // Each item keeps its FieldType in Tag, which NewType casts back. Selecting index 0 makes
        // sure NewType has an item to read at the first preview.
        foreach (FieldType type in Types.Where(t => t != field.Type))
            _type.Items.Add(new ComboBoxItem { Content = type.DisplayName(), Tag = type });
        _type.SelectedIndex = 0;

        _order.Items.Add(new ComboBoxItem { Content = "Month first (03/04 is March 4)", Tag = DateOrder.MonthFirst });
        _order.Items.Add(new ComboBoxItem { Content = "Day first (03/04 is 3 April)",   Tag = DateOrder.DayFirst });
        _order.SelectedIndex = 0;

        Row(0, "New type", _type);
        Row(1, "Dates like 03/04", _order);
        panel.Children.Add(grid);

        // Handlers are attached only after both initial selections are set, so setting
        // SelectedIndex above fires no preview before the summary and list exist. The Preview call
        // at the end of the constructor does the first one.
        _type.SelectionChanged += (_, _) => Preview();
        _order.SelectionChanged += (_, _) => Preview();

        panel.Children.Add(_summary);

        var columns = new GridView();
        columns.Columns.Add(new GridViewColumn
        {
            Header = "Value that won't convert", Width = 260,
            DisplayMemberBinding = new System.Windows.Data.Binding("Value"),
        });
        columns.Columns.Add(new GridViewColumn
        {
            Header = "Documents", Width = 80,
            DisplayMemberBinding = new System.Windows.Data.Binding("Count") { StringFormat = "N0" },
        });
        columns.Columns.Add(new GridViewColumn
        {
            Header = "Why", Width = 220,
            DisplayMemberBinding = new System.Windows.Data.Binding("Reason"),
        });
        _problems.View = columns;
        panel.Children.Add(_problems);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // IsDefault lets Enter trigger Apply. IsCancel on the Cancel button lets Escape close the
        // window.
        _ok = ToolUi.Button("Change the type", (_, _) => Apply(), primary: true);
        _ok.IsDefault = true;
        actions.Children.Add(_ok);
        var cancel = ToolUi.Button("Cancel", (_, _) => Close());
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        panel.Children.Add(actions);

        Content = panel;
        Preview();

        // Puts the label in the 150-wide first column and the control in the second column of row
        // r, on the grid captured from the constructor.
        void Row(int r, string label, System.Windows.UIElement control)
        {
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 4, 0, 4) };
            Grid.SetRow(l, r);
            Grid.SetRow(control, r);
            Grid.SetColumn(control, 1);
            grid.Children.Add(l);
            grid.Children.Add(control);
        }
    }

    /// <summary>
    /// Throws if nothing is selected, because Tag is read from a null item; Preview checks the
    /// selection before using this.
    /// </summary>
    private FieldType NewType => (FieldType)((ComboBoxItem)_type.SelectedItem).Tag;
    private DateOrder Order => (DateOrder)((ComboBoxItem)_order.SelectedItem).Tag;

    private void Preview()
    {
        if (_type.SelectedItem is null || _order.SelectedItem is null) return;

        var result = FieldTypeChange.Preview(_project, _field.Name, NewType, Order, 200);

        // Three cases: no filled values, all filled values convert, or some fail. For example,
        // Filled 1,000 and WontConvert 25 gives the third message, with Converts taken as the
        // preview reports it rather than computed here.
        _summary.Text = result.Filled == 0
            ? "No document has a value in this field, so nothing needs converting."
            : result.WontConvert == 0
                ? $"All {result.Filled:N0} values convert."
                : $"{result.Converts:N0} of {result.Filled:N0} values convert. " +
                  $"{result.WontConvert:N0} won't and would be left blank:";

        _problems.ItemsSource = result.Problems;
        // The list is collapsed when there are no problem rows, leaving only the summary.
        _problems.Visibility = result.Problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Apply()
    {
        // Previews again instead of reusing the shown result, so the warning count reflects the
        // current selections and data.
        var preview = FieldTypeChange.Preview(_project, _field.Name, NewType, Order, 200);

        // Confirmation is asked only when some values would be blanked, and any answer other than
        // Primary stops here. With zero failures the change goes ahead without a prompt.
        if (preview.WontConvert > 0
            && IdDialog.Show(this, IdDialogKind.Warning,
                    "Leave some values blank?",
                    $"{preview.WontConvert:N0} values don't fit {NewType.DisplayName()} and will be left blank. " +
                    "This can't be undone.",
                    primary: "Change the type", cancel: "Cancel") != IdDialogChoice.Primary)
            return;

        try
        {
            // Changed and DialogResult are set only after Apply returns. Setting DialogResult
            // closes the window, which requires it to have been opened with ShowDialog.
            FieldTypeChange.Apply(_project, _field.Name, NewType, Order);
            Changed = true;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these three exception types are caught and reported in a dialog, and the window
            // stays open. Any other exception propagates.
            IdDialog.Show(this, IdDialogKind.Problem, "The type wasn't changed",
                "Nothing was changed.", details: ex.Message);
        }
    }
}
