/*
 * Builds a list page as a WPF DockPanel from a ListPageSpec: the spec's items become numbered rows
 * whose cell texts are worked out once, up front, and the page shows them in a DataGrid with a
 * filter box in each column heading. Typing in a filter box or picking a value recomputes
 * `_filtered` from `_rows` and swaps the grid's ItemsSource. The selection feeds the right-click
 * menu, the ribbon actions (through IRibbonActions) and the static CountChanged event for the
 * status bar. Actions go through Run, which resolves which items they apply to. With no rows, the
 * grid is never made and an empty-state message fills the page instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DG = System.Windows.Controls.DataGrid;

namespace Studio.App.Pages;

/// <summary>
/// One place the app's pages render their lists: an optional view picker, an optional info strip you can
/// hide for good, a table of the things with a filter box under each heading, the actions that handle the
/// selected rows -- plus a right-click menu on those rows and the ribbon's own set of the same actions.
/// </summary>
public sealed class ListPage : DockPanel, IRibbonActions
{
    /// <summary>
    /// The spec is held for the page's whole life, and its callbacks (Open, Edit, New, the actions)
    /// are called from menus, buttons and the ribbon long after construction.
    /// </summary>
    private readonly ListPageSpec _spec;
    private readonly List<ListRow> _rows;             // every row; filtering narrows `_filtered` and the grid shows that
    private List<ListRow> _filtered;
    private readonly Dictionary<int, string> _filters = new();   // column index -> current filter text
    private readonly List<FrameworkElement> _filterBoxes = new();
    private bool _filtersShown = true;                // the ribbon's "Filter row" hides them; this remembers
    private DG? _grid;

    /// <summary>Fires when this page's selection or row count changes, so the status bar can say how many</summary>
    public static event Action<ListPage, string>? CountChanged;

    public ListPage(ListPageSpec spec)
    {
        _spec = spec;
        // Each item becomes a row numbered from 1, with one cell string per spec column. A column
        // whose value throws or returns null gets "". Cells are computed only here, so later
        // changes to an item don't show until the page is rebuilt.
        _rows = spec.Items.Select((item, i) => new ListRow
        {
            Number = i + 1,
            Item = item,
            Cells = spec.Columns.Select(c => Safe(() => c.Value(item))).ToArray()
        }).ToList();
        // Until the first Refilter, `_filtered` is the very same list as `_rows`. Refilter always
        // assigns a new list, so `_rows` itself is never narrowed.
        _filtered = _rows;

        Background = Brushes.White;
        LastChildFill = true;
        Build();
        // The count is published again when the page loads and each time it becomes visible, so
        // switching back to this tab puts its own count in the status bar.
        Loaded += (_, _) => ReportCount();
        IsVisibleChanged += (_, _) => { if (IsVisible) ReportCount(); };
    }

    /// <summary>
    /// Hands back the underlying items of the selected rows, not the ListRow wrappers. With no grid
    /// (the empty state), it returns an empty list.
    /// </summary>
    public IReadOnlyList<object> Scope()
    {
        if (_grid != null)
            return _grid.SelectedItems.OfType<ListRow>().Select(r => r.Item).ToList();
        return new List<object>();
    }

    /// <summary>
    /// Turns a throwing or null value getter into "", so one bad column value can't stop the page
    /// from being built.
    /// </summary>
    private static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

    private void Build()
    {
        // Calls RibbonActionsHub.Changed once the page is loaded, so the ribbon can ask this page
        // for its actions.
        Loaded += (_, _) => RibbonActionsHub.Changed();

        // Every element added here is docked to the top in the order added: the view picker, then
        // the info strip, then the grid or the empty state, which fills the rest because
        // LastChildFill is set.
        if (_spec.Views.Count > 0)
        {
            var bar = new Border
            {
                Background = Ui.Brush("Surface"),
                BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 6, 10, 6)
            };
            DockPanel.SetDock(bar, Dock.Top);
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = "Show", Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 8, 0) });
            var views = new ComboBox { MinWidth = 190, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Which rows and columns the list shows" };
            AutomationName(views, "Filter");
            foreach (string v in _spec.Views) views.Items.Add(v);
            // The spec's current view is selected if it has one, otherwise the first view. Setting
            // it here, before the SelectionChanged handler is attached, keeps the initial choice
            // from calling ViewChanged.
            views.SelectedItem = _spec.View ?? _spec.Views[0];
            // Only the view's name goes to the spec's ViewChanged callback. This page does not
            // re-filter or rebuild anything itself when the view changes.
            views.SelectionChanged += (_, _) => { if (views.SelectedItem is string v) _spec.ViewChanged?.Invoke(v); };
            sp.Children.Add(views);
            bar.Child = sp;
            Children.Add(bar);
        }

        // The info strip appears only when the spec has InfoBar text, and the "Hide this message"
        // link only when it also has a HideInfoBar callback.
        if (_spec.InfoBar is { } info)
        {
            var ib = new Border
            {
                Background = Ui.Brush("BrandSoft"),
                BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 7, 12, 7)
            };
            var row = new DockPanel();
            if (_spec.HideInfoBar is { } hide)
            {
                // The click both calls the spec's hide callback and collapses the strip at once,
                // so it disappears without the page being rebuilt.
                var x = Ui.Link("Hide this message", () => { hide(); ib.Visibility = Visibility.Collapsed; }, "Don't show this again.");
                DockPanel.SetDock(x, Dock.Right);
                row.Children.Add(x);
            }
            // The message is added after the right-docked link, so as the DockPanel's last child
            // it takes the remaining width.
            row.Children.Add(Ui.Text(info, false, 13, false));
            ib.Child = row;
            DockPanel.SetDock(ib, Dock.Top);
            Children.Add(ib);
        }

        // Returning here leaves `_grid` null. Scope then gives an empty list, FitColumns does
        // nothing, and the ribbon leaves out its Selected and List groups because `_rows` is
        // empty.
        if (_rows.Count == 0)
        {
            Children.Add(EmptyState());
            return;
        }

        _grid = MakeGrid();
        _grid.SelectionChanged += (_, _) => ReportCount();
        // a right-click acts on the row you clicked, however many rows were already selected
        _grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // The hit is walked up the visual tree to its row. Clicking an already-selected row
            // keeps a multi-row selection, while clicking outside a row changes nothing.
            if (e.OriginalSource is not DependencyObject d) return;
            var hit = FindParent<DataGridRow>(d);
            if (hit != null && !hit.IsSelected)
            {
                _grid!.SelectedItems.Clear();
                hit.IsSelected = true;
            }
        };
        // The menu is rebuilt at every opening from the current selection. When there is nothing
        // to offer, marking the event handled keeps an empty menu from appearing.
        _grid.ContextMenuOpening += (_, e) =>
        {
            var items = RowMenuItems();
            if (items.Count == 0) { e.Handled = true; return; }
            var menu = new ContextMenu();
            foreach (var it in items) menu.Items.Add(it);
            _grid!.ContextMenu = menu;
        };
        _grid.ContextMenu = new ContextMenu();
        // Starts out as `_rows` itself, since no filter is set yet.
        _grid.ItemsSource = _filtered;
        Children.Add(_grid);
    }

    /// <summary>
    /// The plain "New" entry comes first, only when a make callback is given, followed by each
    /// NewMenu entry with its own label, callback and tip.
    /// </summary>
    private List<object> NewMenuItems(Action? make)
    {
        var items = new List<object>();
        if (make != null)
            items.Add(Ui.MenuItem(_spec.NewLabel ?? "New", make));
        foreach (var (label, tip, run) in _spec.NewMenu)
            items.Add(Ui.MenuItem(label, run, tip));
        return items;
    }

    /// <summary>The right-click menu for the selected rows, built the way the ribbon builds it.</summary>
    private List<object> RowMenuItems()
    {
        var items = new List<object>();
        // With no grid there is no selection, so only the New entries can appear.
        var sel = _grid?.SelectedItems.OfType<ListRow>().ToList() ?? new List<ListRow>();
        // Open and Edit are offered only for exactly one selected row, since each takes a single
        // item. Open is shown in bold.
        if (sel.Count == 1)
        {
            var one = sel[0].Item;
            if (_spec.Open != null) items.Add(Bold(Ui.MenuItem("Open", () => _spec.Open(one), "Open it in a tab.")));
            if (_spec.Edit != null) items.Add(Ui.MenuItem("Edit", () => _spec.Edit(one), "Change its settings."));
        }
        if (sel.Count > 0)
        {
            if (_spec.DefaultAction != null || _spec.MoreActions.Count > 0)
            {
                if (items.Count > 0) items.Add(new Separator());
                // Labels already in the menu are collected case-insensitively, and an action whose
                // label matches one is skipped. For example, an action labelled "open" is left out
                // when Open is already shown. DefaultAction is added before MoreActions, so it
                // wins over a later action with the same label.
                var shown = items.OfType<MenuItem>().Select(m => m.Header as string).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var actions = new List<ListAction>();
                if (_spec.DefaultAction != null) actions.Add(_spec.DefaultAction);
                actions.AddRange(_spec.MoreActions);
                foreach (var a in actions.Where(a => shown.Add(a.Label)))
                    items.Add(Ui.MenuItem(a.Label, () => Run(a), a.Tip));
            }
        }
        // New entries are offered whatever the selection, below a separator when anything comes
        // before them.
        if (_spec.New != null || _spec.NewMenu.Count > 0)
        {
            if (items.Count > 0) items.Add(new Separator());
            items.AddRange(NewMenuItems(_spec.New));
        }
        return items;
    }

    private static MenuItem Bold(MenuItem m) { m.FontWeight = FontWeights.SemiBold; return m; }

    /// <summary>Runs an action on the selected rows; asks you to select some first if it needs rows and none are selected.</summary>
    private void Run(ListAction action)
    {
        // An action that doesn't need rows works on every row the filters leave visible when
        // nothing is selected. An action that needs rows shows a notice and doesn't run when
        // nothing is selected.
        var scope = Scope();
        if (!action.NeedsRows && scope.Count == 0)
            scope = _filtered.Select(r => r.Item).ToList();   // nothing selected: every row the list shows
        if (action.NeedsRows && scope.Count == 0)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, "Nothing selected",
                "Select some " + _spec.Noun + " in the list first. Ctrl+A selects them all.");
            return;
        }
        action.Run(scope);
    }

    // ------------------------------------------------------------------ IRibbonActions
    IReadOnlyList<RibbonAction> IRibbonActions.RibbonActions()
    {
        // Ribbon actions are grouped by their first argument: "New", "Selected" and "List".
        var actions = new List<RibbonAction>();
        string newLabel = _spec.NewLabel ?? "New";
        var newMenu = _spec.NewMenu.Select(m => new RibbonAction("New", m.Label, "\uE710", m.Tip, m.Run,
            Large: false, Menu: null)).ToList();
        // With a New callback, the ribbon shows a large New button plus each NewMenu entry as a
        // small button. With only NewMenu entries, it shows a single large button with no action
        // of its own, which opens those entries as a menu.
        if (_spec.New != null)
        {
            actions.Add(new RibbonAction("New", newLabel, "\uE710", "Make a new one.", _spec.New, Large: true, Menu: null));
            actions.AddRange(newMenu);
        }
        else if (newMenu.Count > 0)
        {
            actions.Add(new RibbonAction("New", newLabel, "\uE710", "Pick what to make.", null, true, newMenu.ToList()));
        }

        // The Selected and List groups are offered only when the page has rows, because with none
        // there is no grid to act on.
        if (_rows.Count > 0)
        {
            var main = _spec.DefaultAction;
            if (main != null)
                actions.Add(new RibbonAction("Selected", main.Label, "\uE70F", main.Tip + " Works on the selected rows.",
                    () => Run(main), Large: true, Menu: null));
            foreach (var a in _spec.MoreActions)
                actions.Add(new RibbonAction("Selected", a.Label, "", a.Tip, () => Run(a), false, null));
            // Hiding the filter row only collapses the boxes. Their text and the entries in
            // `_filters` stay, so rows remain filtered while the boxes are hidden.
            actions.Add(new RibbonAction("List", "Filter row", "\uE71C", "Show or hide the filter row under the column headings.", () =>
            {
                _filtersShown = !_filtersShown;
                foreach (var box in _filterBoxes)
                    box.Visibility = _filtersShown ? Visibility.Visible : Visibility.Collapsed;
            }, false, null));
            actions.Add(new RibbonAction("List", "Clear filters", "\uE894", "Clear every filter.", ClearFilters, false, null));
            actions.Add(new RibbonAction("List", "Fit columns", "\uE9A6", "Fit the columns to their contents.", FitColumns, false, null));
        }
        return actions;
    }

    /// <summary>A list with nothing in it: says so, and how to make one, rather than being a blank grid with empty headings.</summary>
    private UIElement EmptyState()
    {
        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 60) };
        // A large glyph from the spec, drawn in the icon font, over the message.
        box.Children.Add(new TextBlock { FontFamily = Ui.Res<FontFamily>("IconFont"), Text = _spec.EmptyGlyph,
            FontSize = 54, Foreground = Ui.Brush("Line"), HorizontalAlignment = HorizontalAlignment.Center });
        // The spec's EmptyText replaces "No <noun> yet.", and the ribbon hint is added only when
        // something can be made. For example, with noun "assets" and New set, it reads "No assets
        // yet." then "Use New on the ribbon to make one."
        box.Children.Add(new TextBlock
        {
            Text = (_spec.EmptyText ?? "No " + _spec.Noun + " yet.")
                 + (_spec.New != null || _spec.NewMenu.Count > 0
                    ? "\n\nUse " + (_spec.NewLabel ?? "New") + " on the ribbon to make one."
                    : ""),
            Foreground = Ui.Muted, FontSize = 15,
            Margin = new Thickness(0, 14, 0, 14),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460
        });
        return box;
    }

    /// <summary>Publishes "142 items" / "37 of 142 items · 5 selected" for the status bar.</summary>
    internal void ReportCount()
    {
        if (!IsVisible) return;   // only the tab on top is showing itself in the status bar
        // Example: with 142 rows, 37 passing the filters and 5 selected, the text is "37 of 142
        // Assets  ·  5 selected". With all 142 shown and none selected, it is just "142 Assets".
        int shown = _filtered.Count, all = _rows.Count;
        // The singular form is used only when the list holds exactly one row in total. In the "of"
        // form, the plural is kept.
        string noun = shown == 1 && all == 1 ? One(_spec.Noun) : _spec.Noun;
        string text = shown == all
            ? $"{shown:N0} {(shown == 1 ? One(_spec.Noun) : _spec.Noun)}"
            : $"{shown:N0} of {all:N0} {noun}";
        int sel = _grid?.SelectedItems.Count ?? 0;
        if (sel > 0) text += $"  ·  {sel:N0} selected";
        CountChanged?.Invoke(this, text);
    }

    /// <summary>"Assets" -> "Asset" (and the odd plural), for when there's only one row.</summary>
    private static string One(string plural)
    {
        // Examples: "Categories" becomes "Category"; "Batches", "Brushes", "Classes" and "Boxes"
        // lose "es"; "Assets" becomes "Asset"; a noun not ending in "s" is returned unchanged.
        if (plural.EndsWith("ies", StringComparison.Ordinal)) return plural[..^3] + "y";
        if (plural.EndsWith("ches", StringComparison.Ordinal) || plural.EndsWith("shes", StringComparison.Ordinal)
            || plural.EndsWith("sses", StringComparison.Ordinal) || plural.EndsWith("xes", StringComparison.Ordinal))
            return plural[..^2];
        return plural.EndsWith('s') ? plural[..^1] : plural;
    }

    private DG MakeGrid()
    {
        // Rows are selected whole and several at a time (Ctrl or Shift-click, Ctrl+A). Row
        // virtualization keeps long lists cheap to scroll.
        var grid = new DG
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = false,
            CanUserReorderColumns = true,
            CanUserResizeRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Ui.Brush("LineLight"),
            BorderThickness = new Thickness(0), Background = Brushes.White, RowBackground = Brushes.White,
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(250, 251, 253)),
            ColumnHeaderStyle = Ui.Res<Style>("GridHeader"),
            CellStyle = Ui.Res<Style>("GridCell"),
            RowStyle = Ui.Res<Style>("GridRowStyle"),
            EnableRowVirtualization = true
        };
        AutomationName(grid, _spec.Noun);

        // the column that names a row, for the accessible names of its buttons: the first link column,
        // or else the first column
        int nameIndex = Math.Max(0, _spec.Columns.ToList().FindIndex(c => c.Link));
        // Builds accessible names from the naming column. For example, with nameIndex 1 and a row
        // whose Cells[1] is "Lobby", nameBinding("Edit") yields "Edit Lobby". When no column is a
        // link, FindIndex gives -1 and Math.Max turns it into column 0.
        Binding nameBinding(string verb) => new($"Cells[{nameIndex}]") { StringFormat = verb + " {0}" };

        // an Edit button at the left of every row, when the page has something to edit
        if (_spec.Edit is { } edit)
        {
            // Each row's Edit button finds its row through DataContext and passes that row's item
            // to the spec's Edit callback. Its fixed 34-pixel width can't be resized, so
            // FitColumns leaves it alone.
            var btnFactory = new FrameworkElementFactory(typeof(Button));
            btnFactory.SetBinding(AutomationProperties.NameProperty, nameBinding("Edit"));
            btnFactory.SetValue(StyleProperty, Ui.Res<Style>("IconButton"));
            btnFactory.SetValue(ContentControl.ContentProperty, "\uE70F");
            btnFactory.SetValue(ToolTipProperty, "Edit");
            btnFactory.SetValue(Control.FontSizeProperty, 12.0);
            btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, _) =>
            {
                if (s is FrameworkElement fe && fe.DataContext is ListRow row) edit(row.Item);
            }));
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                CellTemplate = new DataTemplate { VisualTree = btnFactory },
                Width = new DataGridLength(34),
                CanUserSort = false,
                CanUserResize = false
            });
        }

        // Spec column i is bound to Cells[i] whatever the grid position, so the Edit column added
        // in front doesn't shift the bindings.
        for (int i = 0; i < _spec.Columns.Count; i++)
        {
            // The loop variable is copied so each column's filter handlers and bindings capture
            // their own index rather than the last one.
            int index = i;
            var col = _spec.Columns[i];
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = col.Header, FontWeight = FontWeights.SemiBold });
            FrameworkElement? box;
            if (col.Icon)
            {
                box = null;     // a picture in this column has nothing you'd filter it by
            }
            else if (col.PickFilter)
            {
                // columns holding a few set values get a pick-one box of the values found in the rows
                var pick = new ComboBox { Height = 22, Margin = new Thickness(0, 4, 0, 0), FontWeight = FontWeights.Normal,
                    ToolTip = "Show only rows with this " + col.Header };
                pick.Items.Add("(All)");
                // Values equal apart from case are listed once, in current-culture order after
                // "(All)", and an empty cell is listed as "(Not set)".
                foreach (string v in _rows.Select(r => r.Cells[index]).Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Order(StringComparer.CurrentCultureIgnoreCase))
                    pick.Items.Add(v.Length == 0 ? "(Not set)" : v);
                pick.SelectedIndex = 0;
                pick.SelectionChanged += (_, _) =>
                {
                    // "(All)" at index 0 removes this column's filter. Any other pick stores "="
                    // plus the value, and "(Not set)" stores just "=", which Refilter matches
                    // against empty cells.
                    string? v = pick.SelectedIndex <= 0 ? null : (string?)pick.SelectedItem!;
                    if (v == null) _filters.Remove(index); else _filters[index] = "=" + (v == "(Not set)" ? "" : v);
                    Refilter();
                };
                box = pick;
            }
            else
            {
                var tb = new TextBox { Height = 22, Margin = new Thickness(0, 4, 0, 0), FontWeight = FontWeights.Normal,
                    ToolTip = "Show only rows whose " + col.Header + " has this text" };
                // Every keystroke re-filters. Clearing the box removes this column's filter rather
                // than storing an empty one.
                tb.TextChanged += (_, _) =>
                {
                    if (tb.Text.Length == 0) _filters.Remove(index); else _filters[index] = tb.Text;
                    Refilter();
                };
                box = tb;
            }
            // Only columns that get a box are added to `_filterBoxes`, which is what the Filter
            // row toggle and ClearFilters work through.
            if (box is not null)
            {
                AutomationName(box, "Filter " + col.Header);
                _filterBoxes.Add(box);
                panel.Children.Add(box);
            }

            DataGridColumn column;
            if (col.Icon)
            {
                // a picture instead of its text: a button when clicking it does something, otherwise just the glyph
                var icon = new System.Windows.FrameworkElementFactory(typeof(Button));
                icon.SetValue(Button.StyleProperty, Ui.Res<Style>("IconButton"));
                icon.SetBinding(Button.ContentProperty, new Binding($"Cells[{index}]"));
                icon.SetValue(Control.FontSizeProperty, 14.0);
                icon.SetValue(Control.ForegroundProperty, Ui.Brush("Brand"));
                icon.SetBinding(AutomationProperties.NameProperty, nameBinding(col.Header));
                if (col.ClickTip is { } tip) icon.SetValue(ToolTipProperty, tip);
                icon.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, _) =>
                {
                    if (s is FrameworkElement fe && fe.DataContext is ListRow row)
                        col.Click!(row.Item);
                }));
                icon.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                icon.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                var factory = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
                factory.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{index}]"));
                factory.SetValue(TextBlock.FontFamilyProperty, Ui.Res<System.Windows.Media.FontFamily>("IconFont"));
                factory.SetValue(TextBlock.FontSizeProperty, 14.0);
                factory.SetValue(TextBlock.ForegroundProperty, Ui.Brush("Brand"));
                factory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                factory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                // Both templates are built, but the button is used only when the column has a
                // Click callback. Otherwise the cell is just the glyph text. Either way the column
                // sorts by the cell text and can't be resized.
                var cellTemplate = new DataTemplate { VisualTree = col.Click != null ? icon : factory };
                column = new DataGridTemplateColumn
                {
                    CellTemplate = cellTemplate,
                    SortMemberPath = $"Cells[{index}]",
                    CanUserResize = false
                };
            }
            else if (col.Link && _spec.Open is { } open)
            {
                // the name the row exists by, clickable to open it
                var link = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
                link.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{index}]"));
                link.SetValue(TextBlock.ForegroundProperty, Ui.Brush("Brand"));
                link.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                link.SetValue(TextBlock.CursorProperty, System.Windows.Input.Cursors.Hand);
                link.SetValue(TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
                link.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                link.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
                link.AddHandler(System.Windows.UIElement.MouseLeftButtonUpEvent,
                    new System.Windows.Input.MouseButtonEventHandler((s, _) =>
                    {
                        if (s is FrameworkElement fe && fe.DataContext is ListRow row) open(row.Item);
                    }));
                var tpl = new DataTemplate { VisualTree = link };
                // A link column is made only when the spec has Open. Without Open, a link column
                // falls through to a plain text column.
                column = new DataGridTemplateColumn { CellTemplate = tpl, SortMemberPath = $"Cells[{index}]" };
            }
            else
            {
                // Plain cells are read-only text bound to the row's cell string.
                var tb = new DataGridTextColumn { Binding = new Binding($"Cells[{index}]"), IsReadOnly = true };
                column = tb;
            }
            column.Header = panel;
            // The spec's width is a fixed size in device-independent pixels, until FitColumns
            // switches resizable columns to Auto.
            column.Width = new DataGridLength(col.Width);
            grid.Columns.Add(column);
        }

        // double-clicking a row opens it
        grid.MouseDoubleClick += (_, e) =>
        {
            // Opens the selected row's item, but only when the double-click landed inside a data
            // row and the spec has an Open callback.
            if (_spec.Open is not { } open) return;
            if (grid.SelectedItem is not ListRow row) return;
            // only react to a click on a row itself, not on the headings or their filter boxes
            if (e.OriginalSource is not DependencyObject hit || FindParent<DataGridRow>(hit) is null) return;
            open(row.Item);
        };
        return grid;
    }

    /// <summary>
    /// Starts at d itself and climbs the visual tree. It returns null when no ancestor of that type
    /// exists.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T) d = VisualTreeHelper.GetParent(d);
        return d as T;
    }

    // ------------------------------------------------------------------ filtering
    private void Refilter()
    {
        // A row is kept only if it passes every active column filter at once. With no filters,
        // every row passes. Text typed into a box that begins with "=" is matched exactly, the
        // same as a pick.
        _filtered = _rows.Where(r => _filters.All(f =>
            // a "=" at the start means "this column is exactly this value" (the pick-one box), otherwise it
            // looks inside, like it does if you type into the box
            f.Value.StartsWith('=')
                ? string.Equals(r.Cells[f.Key], f.Value[1..], StringComparison.CurrentCultureIgnoreCase)
                : r.Cells[f.Key].Contains(f.Value, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // A new list is assigned instead of changing the old one, so the grid is given it again to
        // show the narrowed rows.
        if (_grid != null) _grid.ItemsSource = _filtered;
        ReportCount();
    }

    private void ClearFilters()
    {
        // The dictionary is emptied first. Resetting each box may fire its own handler and
        // Refilter again, and the final Refilter covers boxes whose value didn't change.
        _filters.Clear();
        foreach (FrameworkElement box in _filterBoxes)
        {
            if (box is TextBox t) t.Text = "";
            else if (box is ComboBox cb) cb.SelectedIndex = 0;
        }
        Refilter();
    }

    // sizes every resizable column to its contents; the ribbon's "Fit columns" button sends the same thing here
    private void FitColumns()
    {
        // Only columns the user may resize are fitted, so the Edit column and icon columns keep
        // their fixed widths.
        if (_grid == null) return;
        foreach (var c in _grid.Columns)
            if (c.CanUserResize)
                c.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
    }

    /// <summary>
    /// Sets the name that screen readers announce for a control.
    /// </summary>
    private static void AutomationName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);
}
