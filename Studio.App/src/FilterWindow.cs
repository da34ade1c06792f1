using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// The Filter button's window: conditions joined by all of them or any of them, groups inside (each of which
/// can be flipped with Not), text searches, and whether whole families come along.
/// </summary>
internal sealed class FilterWindow : Window
{
    private readonly Project _project;
    private readonly IReadOnlyList<ColumnInfo> _columns;
    private readonly ColumnInfo? _current;
    private readonly FilterGroupVm _top;
    private readonly StackPanel _tree = new();
    private readonly CheckBox _families = new() { Content = "Include whole families (the parent and attachments of every match)", Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Firebrick, Margin = new Thickness(0, 0, 12, 0) };

    /// <summary>The filter made (null: every document).</summary>
    public FilterNode? Result { get; private set; }
    public bool IncludeFamilies { get; private set; }

    public FilterWindow(Project project, IReadOnlyList<ColumnInfo> columns, FilterNode? filter, bool includeFamilies, ColumnInfo? current, bool hasQuick)
    {
        _project = project;
        _columns = columns;
        _current = current;
        ToolUi.Setup(this, "Filter", 760);

        _top = filter is FilterGroup { Any: false, Not: false } group
            ? (FilterGroupVm)FilterVm.FromNode(group, null, project, columns)
            : new FilterGroupVm(null);
        if (filter is not null and not FilterGroup { Any: false, Not: false })
            _top.Items.Add(FilterVm.FromNode(filter, _top, project, columns));
        else if (filter is FilterGroup top)
            // A row set (shown or ticked documents) has no row of its own; it is kept as it stands.
            foreach (var rows in top.Items.OfType<RowSetFilter>()) _top.Items.Add(new FilterKeptVm(_top, rows));
        _top.IsTop = true;
        // A new filter starts with a condition on the column the person is on.
        if (_top.Items.Count == 0 && (_current ?? _columns.FirstOrDefault()) is { } first)
            _top.Items.Add(new FilterConditionVm(_top, project, first));
        _families.IsChecked = includeFamilies;

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note("Shows only the documents that match." + (hasQuick ? " The filters typed on the column headings stay on as well." : "")));
        stack.Children.Add(new ScrollViewer { Content = _tree, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) });
        stack.Children.Add(_families);

        var row = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var cancel = ToolUi.Button("Cancel", (_, _) => DialogResult = false);
        var ok = ToolUi.Button("Filter", (_, _) => Apply(), primary: true);
        var clear = ToolUi.Button("Clear", (_, _) => { _top.Items.Clear(); Draw(); });
        var help = ToolUi.Button("Help", (_, _) => HelpTopics.Show(this, HelpTopics.Filter));
        foreach (var b in new[] { cancel, ok })
        {
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
        }
        DockPanel.SetDock(help, Dock.Left);
        DockPanel.SetDock(clear, Dock.Left);
        row.Children.Add(help);
        row.Children.Add(clear);
        row.Children.Add(_problem);
        stack.Children.Add(row);
        Content = stack;
        Draw();
    }

    private void Apply()
    {
        var built = _top.Build(out var problem);
        if (problem != null) { _problem.Text = problem; return; }
        Result = built;
        IncludeFamilies = _families.IsChecked == true;
        DialogResult = true;
    }

    /// <summary>The tree is drawn again after each change to its shape; values are bound, so typing doesn't redraw.</summary>
    private void Draw()
    {
        _tree.Children.Clear();
        _tree.Children.Add(GroupView(_top));
    }

    private FrameworkElement GroupView(FilterGroupVm group)
    {
        var body = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var join = new ComboBox { ItemsSource = new[] { "All of these", "Any of these" }, SelectedIndex = group.Any ? 1 : 0, Width = 130 };
        join.SelectionChanged += (_, _) => group.Any = join.SelectedIndex == 1;
        head.Children.Add(join);
        if (!group.IsTop)
        {
            var not = new CheckBox { Content = "Not (everything that doesn't match)", IsChecked = group.Not, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            not.Click += (_, _) => group.Not = not.IsChecked == true;
            head.Children.Add(not);
            head.Children.Add(RemoveButton(group));
        }
        body.Children.Add(head);
        foreach (var item in group.Items) body.Children.Add(ItemView(item));
        var add = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        add.Children.Add(ToolUi.Button("+ Condition", (_, _) => Add(group, NewCondition(group)), width: 100));
        add.Children.Add(ToolUi.Button("+ Text search", (_, _) => Add(group, new FilterTextVm(group)), width: 100));
        add.Children.Add(ToolUi.Button("+ Group", (_, _) =>
        {
            var inner = new FilterGroupVm(group) { Any = !group.Any };
            if (NewCondition(inner) is { } first) inner.Items.Add(first);
            Add(group, inner);
        }, width: 90));
        body.Children.Add(add);
        return group.IsTop ? body : new Border
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4), Child = body,
        };
    }

    /// <summary>A condition on the column the person was on, else the first one (none when there are no columns).</summary>
    private FilterConditionVm? NewCondition(FilterGroupVm group) =>
        (_current ?? _columns.FirstOrDefault()) is { } column ? new FilterConditionVm(group, _project, column) : null;

    private void Add(FilterGroupVm group, FilterVm? item)
    {
        if (item is null) return;
        group.Items.Add(item);
        Draw();
    }

    private FrameworkElement ItemView(FilterVm item)
    {
        if (item is FilterGroupVm group) return GroupView(group);
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var remove = RemoveButton(item);
        DockPanel.SetDock(remove, Dock.Right);
        line.Children.Add(remove);
        switch (item)
        {
            case FilterConditionVm condition:
                var field = new ComboBox { ItemsSource = _columns, SelectedItem = condition.Column, Width = 190 };
                field.SelectionChanged += (_, _) => { if (field.SelectedItem is ColumnInfo c) condition.Column = c; };
                var op = new ComboBox { Width = 150, Margin = new Thickness(6, 0, 0, 0), SelectedValuePath = "Op" };
                op.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(FilterConditionVm.Ops)) { Source = condition });
                op.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new Binding(nameof(FilterConditionVm.Op)) { Source = condition, Mode = BindingMode.TwoWay });
                var value = new ComboBox { IsEditable = true, Margin = new Thickness(6, 0, 0, 0) };
                value.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(FilterConditionVm.Choices)) { Source = condition });
                value.SetBinding(ComboBox.TextProperty, new Binding(nameof(FilterConditionVm.Value)) { Source = condition, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                value.SetBinding(IsEnabledProperty, new Binding(nameof(FilterConditionVm.NeedsValue)) { Source = condition });
                foreach (var c in new FrameworkElement[] { field, op }) { DockPanel.SetDock(c, Dock.Left); line.Children.Add(c); }
                line.Children.Add(value);
                break;
            case FilterTextVm text:
                var label = new TextBlock { Text = "Text search", Width = 190, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(label, Dock.Left);
                line.Children.Add(label);
                var words = new TextBox { Margin = new Thickness(6, 0, 0, 0) };
                words.SetBinding(TextBox.TextProperty, new Binding(nameof(FilterTextVm.Words)) { Source = text, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                line.Children.Add(words);
                break;
            default:
                line.Children.Add(new TextBlock { Text = item.ToString(), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                break;
        }
        return line;
    }

    private Button RemoveButton(FilterVm item)
    {
        var b = ToolUi.Button("✕", (_, _) =>
        {
            if (item.Parent is not { } parent) return;
            parent.Items.Remove(item);
            if (parent.Items.Count == 0 && parent.Parent is { } up) up.Items.Remove(parent);
            Draw();
        }, width: 28);
        b.ToolTip = "Remove";
        b.Margin = new Thickness(6, 0, 0, 0);
        return b;
    }
}
