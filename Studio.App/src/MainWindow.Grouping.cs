using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// How the grid gathers documents into groups by the columns chosen, lists the groups with their
/// counts and narrows the library to the groups that are ticked.
/// </summary>
public partial class MainWindow
{
    /// <summary>The most groups listed at one level before the rest are summed into one line.</summary>
    private const int MaximumGroups = 500;

    /// <summary>Turns grouping off and shows the library flat again.</summary>
    private async void StopGrouping_Click(object sender, RoutedEventArgs e)
    {
        _groupBy.Clear();

        // Remove reports whether a narrowing was present, and the library is only re-sorted when
        // there was something to take off.
        var hadFilter = _quick.Remove(GroupKey);

        GroupBand.Visibility = Visibility.Collapsed;

        if (hadFilter)
        {
            // The band is already hidden and the grouping cleared before this await, so the
            // grouping is gone even if the re-sort fails.
            await Resort(_sort, "Showing every group…", keepSelection: true);
        }

        StatusText.Text = "Stopped grouping";
    }

    /// <summary>Switches the order of the groups between their names and their sizes.</summary>
    private void GroupSort_Click(object sender, RoutedEventArgs e)
    {
        _groupByCount = !_groupByCount;

        RefreshGroups();
    }

    /// <summary>Takes the narrowing to the ticked groups back off so every group shows again.</summary>
    private async void GroupShowAll_Click(object sender, RoutedEventArgs e)
    {
        // With no narrowing present there is nothing to undo, so no re-sort runs.
        if (!_quick.Remove(GroupKey))
        {
            return;
        }

        // The status changes only when the re-sort reports success.
        if (await Resort(_sort, "Showing every group…", keepSelection: true))
        {
            StatusText.Text = "Showing every group";
        }
    }

    /// <summary>
    /// Counts the documents in each group and fills the tree beneath the band, each group shown once
    /// with the number of documents it holds.
    /// </summary>
    private async void RefreshGroups()
    {
        if (_project is null || _groupBy.Count == 0)
        {
            GroupBand.Visibility = Visibility.Collapsed;

            return;
        }

        GroupBand.Visibility = Visibility.Visible;

        GroupTitle.Text = "Grouped by " + string.Join(" › ", _groupBy.Select(g => g.Name));

        GroupSortLink.Content = _groupByCount ? "Sort groups A to Z" : "Sort groups by count";

        GroupShowAllLink.Visibility = _quick.ContainsKey(GroupKey) ? Visibility.Visible : Visibility.Collapsed;

        // Each count takes a fresh number, so a slower count that finishes after a newer one
        // started is thrown away instead of overwriting the newer tree.
        var query = ++_groupQuery;

        var path = _project.FilePath;

        var columns = _groupBy.Select(g => g.Column).ToList();

        // The narrowing by ticked groups is left out, so ticking a box doesn't shrink the other
        // groups' counts to nothing. With filtering off, the groups count what the view shows.
        var filter = _filterOff ? _viewFilter : FilterWithout(GroupKey);

        var families = _includeFamilies;

        try
        {
            var groups = await Task.Run(
                () =>
                {
                    // The count runs on a worker thread with its own connection opened from the
                    // file path, rather than touching the window's open project from off the UI
                    // thread.
                    using var project = Project.Open(path);

                    return project.Grid.Groups(columns, filter, families);
                });

            if (query != _groupQuery)
            {
                return; // Superseded while counting.
            }

            // The boxes that stay ticked across a recount, recognised by the same key they
            // were counted under; none once the narrowing is taken off.
            var keep = _quick.ContainsKey(GroupKey) ? TickedPaths() : new HashSet<string>();

            // While this is set, GroupCheck_Click ignores clicks, so rebuilding the boxes doesn't
            // apply a narrowing halfway through.
            _groupsUpdating = true;

            GroupTree.Items.Clear();

            foreach (var node in Nest(groups, 0, Array.Empty<object?>()))
            {
                GroupTree.Items.Add(GroupItem(node, keep));
            }

            _groupsUpdating = false;

            // This counts the flat rows returned, one per combination of values across all grouped
            // columns, not the top-level nodes in the tree.
            GroupCountText.Text = groups.Count == 1 ? "1 group" : $"{groups.Count:N0} groups";
        }
        catch (Exception exception) when (exception is IOException
            or Microsoft.Data.Sqlite.SqliteException or KeyNotFoundException or InvalidOperationException)
        {
            // The flag is reset here too, or a failed count would leave every later click ignored.
            _groupsUpdating = false;

            GroupCountText.Text = "The groups couldn't be counted.";
        }
    }

    /// <summary>
    /// The filter every grid-only read is asked under, with one filter taken back out of it,
    /// so the counts beside the boxes measure the same documents the tree shows.
    /// </summary>
    private FilterNode? FilterWithout(string key)
    {
        var parts = new List<FilterNode>();

        if (_filter is not null)
        {
            parts.Add(_filter);
        }

        parts.AddRange(_quick.Where(q => q.Key != key).Select(q => q.Value));

        parts.AddRange(_headerFilters.Values);

        if (_viewFilter is not null) parts.Add(_viewFilter);

        // With no filters the result is null. One filter is returned as it is, without a group
        // around it.
        return parts.Count switch
        {
            0 => null,
            1 => parts[0],
            _ => new FilterGroup(parts, Any: false),
        };
    }

    /// <summary>
    /// Nests the flat list of groups into the tree, one level per column grouped by, counting each
    /// node as the number of documents under it.
    /// </summary>
    private List<GroupNode> Nest(IReadOnlyList<GroupCount> groups, int level, IReadOnlyList<object?> above)
    {
        // Grouped by the key each value is written under, ignoring case.
        var nodes = groups.GroupBy(g => GroupValueKey(g.Values[level]), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Values differing only in case share one node, and the first one met supplies the
                // value and the text shown.
                var value = g.First().Values[level];

                // The path holds every value from the top level down to this one, so a node at any
                // depth names its whole chain of groups.
                var path = above.Append(value).ToList();

                var children = level + 1 < _groupBy.Count
                    ? Nest(g.ToList(), level + 1, path)
                    : new List<GroupNode>();

                // A parent's count is the sum of the rows under it, so it equals the sum of its
                // children.
                return new GroupNode(path, value is null ? "(blank)" : CellFormat.Format(value) ?? "", g.Sum(x => x.Count), children);
            });

        // Blanks last when they are ranked by name only, since a blank has no name to rank under;
        // otherwise the biggest groups lead with their name as the tie-break under either ranking.
        nodes = _groupByCount
            ? nodes.OrderByDescending(n => n.Count).ThenBy(n => n.Text, NaturalOrder.Instance)
            : nodes.OrderBy(n => n.Path[^1] is null ? 1 : 0).ThenBy(n => n.Text, NaturalOrder.Instance);

        var sorted = nodes.ToList();

        // A column with as many groups as it has documents would fill the tree with boxes nobody
        // could use, so the first ones stand for the rest and say what they cost.
        if (sorted.Count <= MaximumGroups) return sorted;

        // For example, 650 groups keep the first 500, and the last line reads "… 150 more groups"
        // with the documents of those 150 added together.
        var omitted = sorted.Skip(MaximumGroups).Sum(n => n.Count);

        var kept = sorted.Take(MaximumGroups).ToList();

        // An empty path marks this summary line. GroupItem disables it, and the tick walks never
        // see a path for it.
        kept.Add(new GroupNode(
            Array.Empty<object?>(), $"… {sorted.Count - MaximumGroups:N0} more groups", omitted,
            new List<GroupNode>()));

        return kept;
    }

    /// <summary>
    /// The key a group value is told apart by: blank, a list joined with semicolons, or the value
    /// as it is written in a cell.
    /// </summary>
    private static string GroupValueKey(object? value) =>
        value is null ? "\x01blank" : value is string[] strings ? string.Join(';', strings) : CellFormat.Format(value) ?? "";

    /// <summary>One check box in the tree, ticked when its pair is part of the narrowing.</summary>
    private TreeViewItem GroupItem(GroupNode node, HashSet<string> ticked)
    {
        var check = new CheckBox
        {
            Content = $"{node.Text}   ({node.Count:N0})",
            // The line summing the omitted groups has no path and is never ticked as one group.
            IsChecked = node.Path.Count > 0 && ticked.Contains(PathKey(node.Path)),
            IsEnabled = node.Path.Count > 0,
            Tag = node.Path,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        check.Click += GroupCheck_Click;

        var item = new TreeViewItem { Header = check, IsExpanded = false };

        foreach (var child in node.Children)
        {
            item.Items.Add(GroupItem(child, ticked));
        }

        return item;
    }

    /// <summary>
    /// Each level's key is joined with a control character that typed values are unlikely to hold,
    /// so one path can't run into the next.
    /// </summary>
    private static string PathKey(IReadOnlyList<object?> path) =>
        string.Join('\x02', path.Select(GroupValueKey));

    /// <summary>The pairs whose boxes are ticked right now, in the same key they are counted under.</summary>
    private HashSet<string> TickedPaths()
    {
        // This is case-insensitive like the grouping in Nest, so a tick survives a recount that
        // picks a differently cased first value.
        var ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Walk(ItemCollection items)
        {
            foreach (TreeViewItem item in items)
            {
                if (item.Header is CheckBox { IsChecked: true } box && box.Tag is IReadOnlyList<object?> path)
                {
                    ticked.Add(PathKey(path));
                }

                Walk(item.Items);
            }
        }

        Walk(GroupTree.Items);

        return ticked;
    }

    /// <summary>
    /// Narrows the library to the ticked groups, any of them matching. Ticking nothing shows every
    /// document again.
    /// </summary>
    private async void GroupCheck_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while the tree is being rebuilt.
        if (_groupsUpdating)
        {
            return;
        }

        var paths = new List<IReadOnlyList<object?>>();

        void Walk(ItemCollection items)
        {
            foreach (TreeViewItem item in items)
            {
                if (item.Header is CheckBox { IsChecked: true } box && box.Tag is IReadOnlyList<object?> path)
                {
                    paths.Add(path);
                }

                Walk(item.Items);
            }
        }

        Walk(GroupTree.Items);

        RememberFilter();

        if (paths.Count == 0)
        {
            _quick.Remove(GroupKey);
        }
        else
        {
            // A box at level n filters on the first n grouped columns by the values on its path,
            // so a box under another narrows within its parent's group.
            var conditions = paths.Select(path => path.Count == 1 ? Condition(_groupBy[0], path[0]!)
                : new FilterGroup(path.Select((value, i) => Condition(_groupBy[i], value!)).ToList())).ToList();

            // A single condition is stored bare, without a group wrapped around it.
            _quick[GroupKey] = conditions.Count == 1 ? conditions[0] : new FilterGroup(conditions, Any: true);
        }

        if (await Resort(_sort, "Showing the ticked groups…", keepSelection: true))
        {
            StatusText.Text = paths.Count == 0
                ? "Showing every group"
                : $"{_rows.Count:N0} documents in the ticked groups";
        }
    }

    /// <summary>
    /// The condition for one group column to hold a value: blank, every value of a list, or the
    /// value itself.
    /// </summary>
    private static FilterNode Condition(ColumnInfo info, object value)
    {
        return value switch
        {
            null => new FilterCondition(info.Column, FilterOp.IsBlank, null),
            string[] values => new FilterGroup(
                values.Select(v => (FilterNode)new FilterCondition(info.Column, FilterOp.Equals, v)).ToList(),
                Any: false),
            string text => new FilterCondition(info.Column, FilterOp.Equals, text),
            _ => new FilterCondition(info.Column, FilterOp.Equals, ValueCodec.Text(value)),
        };
    }

    /// <summary>Whether a column holds more than one value.</summary>
    private static bool ListsValues(ColumnInfo info) => info.Type is FieldType.MultiValue
        or FieldType.Members or FieldType.People;

    /// <summary>
    /// The comparisons that make sense on a column of a type, in the order the dialog lists
    /// them, with the word it offers for each.
    /// </summary>
    private static IReadOnlyList<(FilterOp Op, string Name)> ConditionsFor(FieldType type)
    {
        return type switch
        {
            FieldType.Text or FieldType.Paragraph => new (FilterOp, string)[]
            {
                (FilterOp.Contains, "Contains"),
                (FilterOp.Equals, "Is"),
                (FilterOp.StartsWith, "Starts with"),
                (FilterOp.EndsWith, "Ends with"),
                (FilterOp.NotContains, "Doesn't contain"),
                (FilterOp.NotEquals, "Isn't"),
                (FilterOp.IsBlank, "Is blank"),
                (FilterOp.IsNotBlank, "Isn't blank"),
            },
            _ => new (FilterOp, string)[]
            {
                (FilterOp.Equals, "Is"),
                (FilterOp.After, type is FieldType.Date or FieldType.Time or FieldType.DateTime ? "After" : "More than"),
                (FilterOp.Before, type is FieldType.Date or FieldType.Time or FieldType.DateTime ? "Before" : "Less than"),
                (FilterOp.Between, "Between"),
                (FilterOp.NotEquals, "Isn't"),
                (FilterOp.IsBlank, "Is blank"),
                (FilterOp.IsNotBlank, "Isn't blank"),
            },
        };
    }

    /// <summary>The words a column type is written with underneath the box the value is typed into.</summary>
    private static string ExampleFor(FieldType type) => type switch
    {
        FieldType.Date or FieldType.DateTime => "MM/DD/YYYY",
        FieldType.Time => "HH:MM",
        FieldType.Integer or FieldType.Decimal => "A number",
        _ => "Type the text",
    };

    /// <summary>
    /// Asks one column how its values are to be looked for, in a popup by its header. Clear filter
    /// takes the column's filter off.
    /// </summary>
    private void ShowConditionFilter(ColumnDef column, FrameworkElement anchor)
    {
        var info = column.Info;

        var ops = ConditionsFor(info.Type);

        // Only a single condition can be shown in this popup. Any other kind of header filter
        // opens the popup fresh.
        var before = _headerFilters.GetValueOrDefault(column.Header) as FilterCondition;

        var stack = new StackPanel { Width = 280 };

        TextElement.SetFontWeight(stack, FontWeights.Normal);
        TextElement.SetFontSize(stack, 13);
        TextElement.SetForeground(stack, (Brush)FindResource("TextStrong"));

        stack.Children.Add(new TextBlock
        {
            Text = $"Filter {column.Header}",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Show documents where it",
            Foreground = (Brush)FindResource("TextMuted"),
            Margin = new Thickness(0, 0, 0, 4),
        });

        var how = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };

        foreach (var (_, name) in ops)
        {
            how.Items.Add(name);
        }

        // FindIndex gives -1 when the earlier comparison isn't offered for this type, and that
        // falls back to the first entry.
        how.SelectedIndex = Math.Max(0, before is null ? 0 : ops.ToList().FindIndex(o => o.Op == before.Op));

        stack.Children.Add(how);

        var value = FilterValueBox();

        var andText = new TextBlock
        {
            Text = "and",
            Foreground = (Brush)FindResource("TextMuted"),
            Margin = new Thickness(0, 6, 0, 0),
        };

        var value2 = FilterValueBox();

        var hint = new TextBlock
        {
            Text = ExampleFor(info.Type),
            Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
        };

        var problem = new TextBlock
        {
            Foreground = (Brush)FindResource("Danger"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        if (before is not null)
        {
            if (before.Value is not null)
            {
                value.Text = ValueText((object?)before.Value);
            }

            if (before.Value2 is not null)
            {
                value2.Text = ValueText((object?)before.Value2);
            }
        }

        stack.Children.Add(value);
        stack.Children.Add(andText);
        stack.Children.Add(value2);
        stack.Children.Add(hint);
        stack.Children.Add(problem);

        void Draw()
        {
            var comparison = ops[how.SelectedIndex].Op;

            value.Visibility = FilterText.NeedsValue(comparison) ? Visibility.Visible : Visibility.Collapsed;

            var between = comparison == FilterOp.Between;

            andText.Visibility = between ? Visibility.Visible : Visibility.Collapsed;

            value2.Visibility = between ? Visibility.Visible : Visibility.Collapsed;

            // The format hint is left out for text, which has no format to follow.
            hint.Visibility = FilterText.NeedsValue(comparison) && info.Type is not FieldType.Text
                and not FieldType.Paragraph ? Visibility.Visible : Visibility.Collapsed;
        }

        how.SelectionChanged += (_, _) => Draw();
        // Draw runs once here so the boxes match the starting comparison before any change of
        // selection.
        Draw();

        var dockPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };

        var clearButton = new Button
        {
            Content = "Clear filter",
            Style = (Style)FindResource("SecondaryButton"),
            MinWidth = 0,
            Padding = new Thickness(10, 0, 10, 0),
            IsEnabled = _headerFilters.ContainsKey(column.Header),
        };

        var saveButton = new Button
        {
            Content = "Filter", Style = (Style)FindResource("PrimaryButton"), MinWidth = 70,
            IsDefault = true, Margin = new Thickness(6, 0, 0, 0),
        };

        var cancelButton = new Button
        {
            Content = "Cancel", Style = (Style)FindResource("SecondaryButton"), MinWidth = 70,
            Margin = new Thickness(6, 0, 0, 0),
        };

        // Right-docked children stack inward from the right edge in the order they are added, so
        // Cancel ends up outermost and Filter sits to its left.
        DockPanel.SetDock(clearButton, Dock.Left);
        DockPanel.SetDock(cancelButton, Dock.Right);
        DockPanel.SetDock(saveButton, Dock.Right);

        dockPanel.Children.Add(clearButton);
        dockPanel.Children.Add(cancelButton);
        dockPanel.Children.Add(saveButton);

        stack.Children.Add(dockPanel);

        // Once the popup is open, typing goes to the value box.
        var popup = NewHeaderPopup(column, anchor, stack, () => value.Focus());

        clearButton.Click += (_, _) =>
        {
            popup.IsOpen = false;
            // The popup closes first. The filter is then applied without waiting, so the click
            // returns at once.
            _ = SetHeaderFilter(column, null);
        };

        cancelButton.Click += (_, _) => popup.IsOpen = false;

        saveButton.Click += (_, _) =>
        {
            // An invalid entry keeps the popup open and shows the reason under the boxes.
            if (!TryCondition(info, ops[how.SelectedIndex].Op, value.Text, value2.Text, out var node, out var reason))
            {
                // A null reason falls back to the general prompt.
                problem.Text = reason ?? "Type a value to compare with.";
                problem.Visibility = Visibility.Visible;

                return;
            }

            popup.IsOpen = false;
            _ = SetHeaderFilter(column, node);
        };

        popup.IsOpen = true;
    }

    /// <summary>One value box of a header's comparison popup.</summary>
    private static TextBox FilterValueBox() => new()
    {
        Height = 28,
        VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>Reads what has been typed into one comparison into a condition, or says why it can't be.</summary>
    internal static bool TryCondition(ColumnInfo info, FilterOp op, string text, string text2,
        out FilterNode? node, out string? problem)
    {
        node = null;
        problem = null;

        // Comparisons such as blank and not blank take no value, and any typed text is ignored.
        if (!FilterText.NeedsValue(op))
        {
            node = new FilterCondition(info.Column, op, null);

            return true;
        }

        // Text that is only whitespace counts as empty.
        if (text.Trim().Length == 0)
        {
            problem = "Type a value to compare with.";

            return false;
        }

        // The parser's own reason is passed back as it is.
        if (!FilterText.TryValue(info, op, text, out var value, out problem))
        {
            return false;
        }

        if (op != FilterOp.Between)
        {
            node = new FilterCondition(info.Column, op, ValueCodec.Text(value));

            return true;
        }

        // The second box is only checked for Between. For other comparisons its text is never
        // read.
        if (text2.Trim().Length == 0)
        {
            problem = "Type the second value too.";

            return false;
        }

        if (!FilterText.TryValue(info, op, text2, out var value2, out problem))
        {
            return false;
        }

        node = new FilterCondition(info.Column, op, ValueCodec.Text(value), ValueCodec.Text(value2));

        return true;
    }
}
