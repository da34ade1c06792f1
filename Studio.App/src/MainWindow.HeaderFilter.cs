using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Core.Storage;
using FilterOp = Studio.Core.Storage.FilterOp;

namespace Studio.App;

/// <summary>
/// The grid view's column filters: each header's ▿ opens a popup over the column's
/// distinct values, or a condition editor for a column whose values can't be listed.
/// </summary>
public partial class MainWindow
{
    /// <summary>Builds a column header's popup below its anchor; any popup already open
    /// closes first. Returns it as the open header popup.</summary>
    private Popup NewHeaderPopup(ColumnDef column, FrameworkElement anchor, UIElement content, Action focus)
    {
        // A second column's header click while one is open dismisses the first and
        // opens the second.
        HookHeaderFilterClosing();
        // The previous popup closes before HeaderFilterPopup is pointed at the new one, so the
        // Closed handler above still matches the old one.
        CloseHeaderFilter();
        Popup popup = new()
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade
        };
        // Recorded so a window click that closes this popup can name its column.
        _headerFilterColumn = column.Header;
        // Esc closes the popup from anywhere inside it.
        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
        };
        popup.Child = new Border
        {
            Child = content,
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new(1),
            Padding = new(12),
            Margin = new(0, 0, 8, 8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.2 }
        };
        // Focus moves to the search box only once the popup has actually opened.
        popup.Opened += (_, _) => focus();
        popup.Closed += (_, _) =>
        {
            // The old popup's Closed can fire after a new one is registered. The reference check
            // keeps it from clearing the new popup.
            if (ReferenceEquals(HeaderFilterPopup, popup)) HeaderFilterPopup = null;
        };
        HeaderFilterPopup = popup;
        return popup;
    }

    /// <summary>The small funnel at a header's right edge — brand-filled while a filter
    /// is on.</summary>
    private Button HeaderFilterButton(ColumnDef column)
    {
        bool filtered = _headerFilters.ContainsKey(column.Header);
        Button button = new()
        {
            Content = new TextBlock
            {
                Text = "\uE71C",
                FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 10,
                FontWeight = FontWeights.Normal,
                Foreground = filtered ? Brushes.White : (Brush)FindResource("TextMuted")
            },
            Width = 18,
            Height = 18,
            Padding = new(0),
            Margin = new(6, 0, 0, 0),
            Background = filtered ? (Brush)FindResource("Brand") : Brushes.Transparent,
            BorderThickness = new(0),
            Cursor = Cursors.Hand,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = filtered ? "Filtered: " + _headerFilters[column.Header].Describe() + ". Click to change."
                : "Filter " + column.Header,
            Template = FlatButton()
        };
        // The automation name stays "Filter" plus the header whether or not a filter is on. Only
        // the tooltip describes the active filter.
        AutomationProperties.SetName(button, "Filter " + column.Header);
        // Handled on the way down, so the header itself doesn't select, drag or sort.
        // A click that just closed this column's popup doesn't reopen it.
        button.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        button.PreviewMouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The window's PreviewMouseDown runs before this button's mouse-up and records which
            // column's popup it just closed. When that is this column, the same click is swallowed
            // instead of reopening the popup it closed.
            if (_headerFilterClosedFor == column.Header)
            {
                _headerFilterClosedFor = null;
                return;
            }
            _ = OpenHeaderFilter(column, button);
        };
        return button;
    }

    /// <summary>Hooks the window once so a click anywhere, a deactivation with the focus
    /// outside the popup, or a move or resize closes the open header popup.</summary>
    private void HookHeaderFilterClosing()
    {
        // The handlers are attached once per window, however many popups are built.
        if (_headerFilterHooked) return;
        _headerFilterHooked = true;
        PreviewMouseDown += (_, _) => // remembers the column so its own ▿ click doesn't reopen it
        {
            // The marker is reset on every press, so it only ever refers to the click that did the
            // closing.
            _headerFilterClosedFor = null;
            if (HeaderFilterPopup is { IsOpen: true } popup)
            {
                _headerFilterClosedFor = _headerFilterColumn;
                popup.IsOpen = false;
            }
        };
        Deactivated += (_, _) =>
        {
            // Deactivation with the keyboard focus inside the popup leaves it open.
            if (HeaderFilterPopup is { IsOpen: true } popup && !popup.IsKeyboardFocusWithin)
                popup.IsOpen = false;
        };
        LocationChanged += (_, _) => CloseHeaderFilter();
        SizeChanged += (_, _) => CloseHeaderFilter();
    }

    private void CloseHeaderFilter()
    {
        if (HeaderFilterPopup is { IsOpen: true } popup) popup.IsOpen = false;
    }

    /// <summary>A borderless flat button — the header funnel's custom template.</summary>
    private static ControlTemplate FlatButton()
    {
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory border = new(typeof(Border), "B");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        Trigger hover = new() { Property = IsMouseOverProperty, Value = true };
        // The hover background targets the template's border named "B", overriding the bound
        // Background while the pointer is over it.
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            Application.Current.FindResource("PaneHover"), "B"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>The current filter with this column's own conditions left out, so its
    /// list shows every value the other filters let through (the column's own filter is
    /// set aside just while the filter is read).</summary>
    private FilterNode? FilterLeavingOut(string header)
    {
        // The column's filter is taken out only while CurrentFilter runs, and the finally puts it
        // back even if that call throws. A column with no filter of its own just gets the whole
        // current filter.
        if (!_headerFilters.Remove(header, out FilterNode? saved)) return CurrentFilter();
        try { return CurrentFilter(); }
        finally { _headerFilters[header] = saved; }
    }

    /// <summary>Opens a column's filter popup: every distinct value as a checkbox with
    /// its row count — or, for a column that can't be listed, the condition editor.</summary>
    private async Task OpenHeaderFilter(ColumnDef column, FrameworkElement anchor)
    {
        if (_project is null) return;
        if (!ListsValues(column.Info))
        {
            ShowConditionFilter(column, anchor);
            return;
        }
        string path = _project.FilePath;
        FilterNode? filter = FilterLeavingOut(column.Header); // the other columns' filters narrow this list
        StatusText.Text = "Reading the values in " + column.Header + "…";
        IReadOnlyList<TallyItem> values;
        try
        {
            // The tally runs on a worker thread against its own Project opened from the same path,
            // so the window's project is never touched off the UI thread.
            values = await Task.Run(() =>
            {
                using Project worker = Project.Open(path);
                return worker.Grid.Tally(column.Info.Column, filter);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            StatusText.Text = "The values in " + column.Header + " can't be read: " + ex.Message;
            return;
        }
        // The read ran against the path captured before the await. If the open project changed
        // meanwhile, the values belong to another file and are dropped without touching the status
        // text.
        if (_project?.FilePath != path) return; // another project was opened while we read
        StatusText.Text = "";
        ShowHeaderFilter(column, anchor, values);
    }

    /// <summary>A value as the filter list shows it: blank as (Blank), bool as Yes/No,
    /// dates and times in the invariant culture.</summary>
    private static string ValueText(object? v) => v switch
    {
        null or ""       => "(Blank)",
        string s         => s,
        bool b           => b ? "Yes" : "No",
        DateOnly day     => day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
        DateTime d       => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "MM/dd/yyyy" : "MM/dd/yyyy HH:mm",
            CultureInfo.InvariantCulture),
        TimeOnly t       => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f   => f.ToString(null, CultureInfo.CurrentCulture),
        _                => v.ToString() ?? ""
    };

    // The values an existing filter already picks, as the list shows them — the
    // checkboxes to seed; null when the column has no filter.
    private static HashSet<string>? PickedBefore(FilterNode? node)
    {
        if (node is null) return null;
        // Case-insensitive, so a stored value seeds the row whose displayed text differs only in
        // case.
        HashSet<string> picked = new(StringComparer.OrdinalIgnoreCase);
        void Walk(FilterNode n)
        {
            switch (n)
            {
                case FilterGroup group:
                    foreach (FilterNode child in group.Items) Walk(child);
                    break;
                // Only Equals, OneOf and Blank conditions are collected. Rows matched by any other
                // kind of condition start unchecked.
                case FilterCondition { Op: FilterOp.Equals, Value: var v }: picked.Add(ValueText((object?)v)); break;
                case FilterCondition { Op: FilterOp.OneOf, Values: { } many }:
                    foreach (object? v in many) picked.Add(ValueText((object?)v));
                    break;
                case FilterCondition { Op: FilterOp.IsBlank }: picked.Add(ValueText((object?)null)); break;
            }
        }
        Walk(node);
        return picked;
    }

    /// <summary>The header filter popup that's open, if any.</summary>
    internal Popup? HeaderFilterPopup { get; private set; }

    private void ShowHeaderFilter(ColumnDef column, FrameworkElement anchor, IReadOnlyList<TallyItem> values)
    {
        HashSet<string>? picked = PickedBefore(_headerFilters.GetValueOrDefault(column.Header));
        // Blanks get key 0 and go first. Strings sort ahead of other values, with the strings
        // keyed null in the IComparable step and the non-strings keyed null in the culture-aware,
        // case-insensitive text step.
        List<ValueRow> rows = values // blanks first, then text, then the other values in their own order
            .OrderBy(v => v.Value is null or "" ? 0 : 1)
            .ThenBy(v => v.Value as string is null ? 1 : 0)
            .ThenBy(v => v.Value is IComparable c && v.Value is not string ? c : null)
            .ThenBy(v => v.Value as string is { } s ? s : null, StringComparer.CurrentCultureIgnoreCase)
            .Select(v => new ValueRow(v)).ToList();

        Popup? popup = null;
        StackPanel content = new()
        {
            Width = 280
        };
        TextElement.SetFontWeight(content, FontWeights.Normal);
        TextElement.SetFontSize(content, 13);
        TextElement.SetForeground(content, (Brush)FindResource("TextStrong"));
        content.Children.Add(new TextBlock
        {
            Text = "Filter " + column.Header,
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 8)
        });
        TextBox search = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new(4, 0, 4, 0), BorderBrush = (Brush)FindResource("Line") };
        const string searchHint = "Search the values";
        TextBlock searchHintLabel = new() { Text = searchHint, Foreground = (Brush)FindResource("TextMuted"),
            Margin = new(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        Grid searchBox = new();
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHintLabel);
        content.Children.Add(searchBox);
        CheckBox all = new() { Content = "(Select all)", Margin = new(0, 8, 0, 4), FontWeight = FontWeights.SemiBold };
        content.Children.Add(all);
        StackPanel list = new();
        ScrollViewer scroll = new()
        {
            Content = list,
            MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = (Brush)FindResource("Line")
        };
        // A border with padding, not scroll margins, so a scrollbar can't squeeze the rows.
        content.Children.Add(new Border
        {
            Child = scroll,
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new(1),
            Padding = new(6, 4, 6, 4)
        });
        TextBlock more = new()
        {
            Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 11,
            Margin = new(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        content.Children.Add(more);

        // Set while select-all sets the rows, so the per-row handlers skip recomputing the
        // select-all box.
        bool settingAll = false;
        foreach (ValueRow row in rows)
        {
            TextBlock label = new();
            label.Inlines.Add(new System.Windows.Documents.Run(row.Text)
                { FontStyle = row.IsBlank ? FontStyles.Italic : FontStyles.Normal });
            // The count is shown with group separators, e.g. 12345 as "12,345" in an English
            // culture.
            label.Inlines.Add(new Run($"  {row.Item.Count:N0}")
                { Foreground = (Brush)FindResource("TextMuted"), FontSize = 11 });
            // Without a filter every value starts checked.
            row.Box = new CheckBox
            {
                Content = label,
                IsChecked = picked is null || picked.Contains(row.Text),
                Margin = new(0, 2, 0, 2)
            };
            row.Box.Click += (_, _) => { if (!settingAll) UpdateAll(); };
        }
        search.TextChanged += (_, _) => Apply();
        all.Click += (_, _) =>
        {
            settingAll = true;
            // Select-all sets every row, including rows the search currently hides. Only the
            // listed rows decide its own checked state afterwards.
            try { foreach (ValueRow row in rows) row.Box.IsChecked = all.IsChecked == true; }
            finally { settingAll = false; }
            Apply();
        };
        void Apply()
        {
            string needle = search.Text.Trim();
            // The hint is shown only when the trimmed search is empty, so spaces alone still count
            // as no search.
            searchHintLabel.Visibility = needle.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The list holds just the rows that match the search.
            list.Children.Clear();
            foreach (ValueRow row in rows)
                if (needle.Length == 0 || row.Text.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
                    list.Children.Add(row.Box);
            more.Visibility = list.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            UpdateAll();
        }

        void UpdateAll()
        {
            IEnumerable<ValueRow> matched = rows.Where(r => list.Children.Contains(r.Box));
            // "(Select all)" stays checked only while every listed row is checked.
            all.IsChecked = matched.Any() && matched.All(r => r.Box.IsChecked == true);
        }
        Apply();
        DockPanel actions = new() {
            Margin = new(0, 10, 0, 0),
            LastChildFill = false // the Filter and Cancel pair docks right after the clear button
        };
        Button clear = new() { Content = "Clear filter", Style = (Style)FindResource("SecondaryButton"),
            MinWidth = 0, Padding = new(10, 0, 10, 0), IsEnabled = _headerFilters.ContainsKey(column.Header) }; // nothing to clear without a filter
        Button apply = new() { Content = "Filter", Style = (Style)FindResource("PrimaryButton"), MinWidth = 70, IsDefault = true,
            Margin = new(6, 0, 0, 0) };
        Button cancel = new() { Content = "Cancel", Style = (Style)FindResource("SecondaryButton"), MinWidth = 70,
            Margin = new(6, 0, 0, 0) };
        DockPanel.SetDock(clear, Dock.Left);
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(apply, Dock.Right);
        actions.Children.Add(clear);
        actions.Children.Add(cancel);
        actions.Children.Add(apply);
        content.Children.Add(actions);
        clear.Click += (_, _) => { _ = SetHeaderFilter(column, null); if (popup is not null) popup.IsOpen = false; };
        apply.Click += (_, _) =>
        {
            // Everything checked is no filter at all.
            List<ValueRow> chosen = rows.Where(r => r.Box.IsChecked == true).ToList();
            // All rows checked passes null, which clears the column's filter. Any subset, even an
            // empty one, is turned into a node.
            _ = SetHeaderFilter(column, chosen.Count == rows.Count ? null : NodeFor(column.Info, chosen));
            if (popup is not null) popup.IsOpen = false;
        };
        cancel.Click += (_, _) => { if (popup is not null) popup.IsOpen = false; };
        // The popup variable is set only here, after the buttons' handlers were attached, which is
        // why those handlers check it for null.
        popup = NewHeaderPopup(column, anchor, content, () => search.Focus());
        popup.IsOpen = true;
    }

    /// <summary>One distinct value in a header filter's list, with its checkbox.</summary>
    private class ValueRow
    {
        public ValueRow(TallyItem item)
        {
            Item = item;
            Text = ValueText(item.Value);
            // Null and the empty string are both the blank row, matching ValueText's "(Blank)".
            IsBlank = item.Value is null or "";
        }
        public TallyItem Item;
        public string Text;
        public bool IsBlank;
        /// <summary>
        /// Assigned right after construction in ShowHeaderFilter, before any handler reads it.
        /// </summary>
        public CheckBox Box = null!;
    }

    /// <summary>The checked values as a filter: a condition for one value, an any-of for
    /// several (each date on its own), and Blank for the blank row — grouped unless
    /// there's exactly one part.</summary>
    private static FilterNode? NodeFor(ColumnInfo info, IReadOnlyList<ValueRow> chosen)
    {
        List<FilterNode> parts = new();
        List<object?> values = chosen.Where(r => !r.IsBlank).Select(r => r.Item.Value).ToList();
        if (values.Count > 0)
        {
            // For a DateTime column each checked date becomes its own Equals condition instead of
            // one OneOf.
            if (info.Type == FieldType.DateTime)
                parts.AddRange(values.Select(v => (FilterNode)new FilterCondition(info.Column, FilterOp.Equals, ValueCodec.Text(v))));
            else if (values.Count == 1)
                parts.Add(new FilterCondition(info.Column, FilterOp.Equals, ValueCodec.Text(values[0])));
            else
                parts.Add(new FilterCondition(info.Column, FilterOp.OneOf, null) { Values = values.Select(ValueCodec.Text).ToList() });
        }
        if (chosen.Any(r => r.IsBlank)) parts.Add(new FilterCondition(info.Column, FilterOp.IsBlank));
        // Example: values "a" and "b" plus the blank row give two parts, OneOf(a, b) and Blank,
        // wrapped in one group with Any set. A single part is returned bare. No chosen rows give
        // an empty group.
        return parts.Count == 1 ? parts[0] : new FilterGroup(parts, Any: true);
    }

    /// <summary>Applies a column's filter, or clears it when <paramref name="node"/> is
    /// null, and re-sorts the grid.</summary>
    private async Task SetHeaderFilter(ColumnDef column, FilterNode? node)
    {
        if (_project is null) return;
        bool had = _headerFilters.ContainsKey(column.Header);
        // Clearing a column that has no filter returns before RememberFilter, so no history entry
        // is recorded.
        if (node is null && !had) return;
        // The previous filter is remembered before _headerFilters changes.
        RememberFilter();
        if (node is null) _headerFilters.Remove(column.Header);
        else _headerFilters[column.Header] = node;
        // The headers are rebuilt before re-sorting, so the funnels already show the new state
        // while the grid refreshes.
        BuildColumns(); // repaints the header funnels
        // The status line changes only when Resort reports true.
        if (await Resort(_sort, "Filtering…", true))
            StatusText.Text = node is null ? "Stopped filtering " + column.Header : "Showing " + node.Describe();
    }

    /// <summary>
    /// Opens the project's change history; the undo state is refreshed when anything
    /// changed there.
    /// </summary>
    private void ChangeHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        CommitGridEdit();
        ChangeHistoryWindow history = new(_project, AfterHistoryChange) { Owner = this };
        // NativeCovered stays set for as long as the modal dialog is up and is reset in the
        // finally even if ShowDialog throws.
        Viewer.NativeCovered = true;
        try { history.ShowDialog(); }
        finally { Viewer.NativeCovered = false; }
        // Undo is refreshed only when the history window reports a change.
        if (history.Changed) UpdateUndo();
    }

    private Project? AfterHistoryChange(string status)
    {
        // Both undo sources are dropped before the reload, so UpdateUndo does not offer state from
        // before the history change.
        _scriptBackup = null;
        _historyUndo = null;
        ReloadProject(status);
        UpdateUndo();
        // The reloaded project is handed back to the history window; it is null when no project is
        // open after the reload.
        return _project;
    }
}
