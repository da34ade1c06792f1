using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;

using Studio.Licensing;


namespace Studio.App;

// Inside the namespace, so Media means WPF's, not Studio.Media.
using Media = System.Windows.Media;

// The grid: sortable, resizable, with any fields hidden
public partial class MainWindow : Fluent.RibbonWindow
{
    // A column of the grid, including the ones added for system fields
    private sealed record ColumnDef(string Header, GridSort Sort, Func<GridRow, string?> Value, double Width, ColumnInfo Info);

    // Builds the columns: the built-in records, the fields, then the natives and anything else
    private void BuildColumns()
    {
        FieldsPanel.UpdateBuiltIns();
        LoadColorRules();
        var fields = _project!.Fields.All;
        Viewer.LongTextFields = fields.Where(f => f.Type == FieldType.LongText).Select(f => f.Name).ToList();
        // Kept as -1 when there is no FileExtension field; IconFor checks the range before using
        // it.
        _extensionIndex = fields.ToList().FindIndex(f => f.Name.Equals("FileExtension", StringComparison.OrdinalIgnoreCase));
        _columns =
        [
            new ColumnDef("DocID", GridSort.By(BuiltInColumn.DocId), r => r.DocId, 110, new(GridColumn.Of(BuiltInColumn.DocId), FieldType.Text, null)),
            new ColumnDef("BegBates", GridSort.By(BuiltInColumn.BegBates), r => r.BegBates, 110, new(GridColumn.Of(BuiltInColumn.BegBates), FieldType.Text, null)),
            new ColumnDef("EndBates", GridSort.By(BuiltInColumn.EndBates), r => r.EndBates, 110, new(GridColumn.Of(BuiltInColumn.EndBates), FieldType.Text, null)),
            new ColumnDef("Pages", GridSort.By(BuiltInColumn.PageCount), r => r.PageCount.ToString("N0"), 56, new(GridColumn.Of(BuiltInColumn.PageCount), FieldType.Integer, null)),
            new ColumnDef("ParentDocID", GridSort.By(BuiltInColumn.ParentDocId), r => r.ParentDocId, 110, new(GridColumn.Of(BuiltInColumn.ParentDocId), FieldType.Text, null)),
        ];
        for (int i = 0; i < fields.Count; i++)
        {
            var index = i;
            var field = fields[i];
            // The closure captures the loop copy, so each column reads its own slot; a row with
            // fewer values than fields shows null rather than throwing.
            _columns.Add(new(field.Name, GridSort.ByField(field.Name), r => index < r.Values.Length ? CellFormat.Format(r.Values[index]) : null, WidthFor(field.Type), new(GridColumn.Field(field.Name), field.Type, field)));
        }
        _columns.Add(new("Native", GridSort.By(BuiltInColumn.NativePath), r => r.NativePath, 200, new(GridColumn.Of(BuiltInColumn.NativePath), FieldType.Text, null)));
        _columns.Add(new("Text", GridSort.By(BuiltInColumn.TextPath), r => r.TextPath, 200, new(GridColumn.Of(BuiltInColumn.TextPath), FieldType.Text, null)));
        for (int i = 0; i < SystemColumns.All.Count; i++)
        {
            var index = i; var definition = SystemColumns.All[i];
            // A system column is skipped when the project already has a field of the same name, so
            // the same value never appears twice.
            if (_project.Fields.Find(definition.Name) != null)
                continue;                        // the field itself is its own column
            _columns.Add(new(definition.Name, GridSort.By(definition.BuiltIn),
                r => index < r.System.Length ? CellFormat.Format(r.System[index]) : null,
                definition.Type == FieldType.Flag ? 70 : WidthFor(definition.Type), new(GridColumn.Of(definition.BuiltIn), definition.Type, null)));
        }
        // Rows fetch system values only when at least one system column is visible, so hidden
        // system columns cost no database work per page.
        _systemShown = _columns.Any(c => c.Info.Column.BuiltIn is { } builtIn
            && SystemColumns.Find(builtIn) != null && FieldsPanel.Shows(c.Header, true));

        DocGrid.Columns.Clear();
        // The three template columns go first, so the column at DocGrid position 3 is _columns[0];
        // indices in _columns never count them.
        DocGrid.Columns.Add(CheckColumn());
        DocGrid.Columns.Add(IconColumn());
        DocGrid.Columns.Add(FamilyColumn());
        var links = (Style)FindResource("CellText");
        for (int i = 0; i < _columns.Count; i++)
        {
            var column = _columns[i].Info;
            DocGrid.Columns.Add(new DataGridTextColumn
            {
                Header = HeaderFor(_columns[i]),
                Binding = new Binding($"Cells[{i}]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit },
                IsReadOnly = !column.CanEdit,               // built-in and text fields stay locked
                SortMemberPath = i.ToString(),              // clicking a header sorts on the database
                Width = _columns[i].Width,
                ElementStyle = i == 0 ? DocIdLinkStyle(links) : links,
                CellStyle = HighlightStyle(i, _columns[i].Header),
                Visibility = FieldsPanel.Shows(_columns[i].Header, column.Field == null) ? Visibility.Visible : Visibility.Collapsed,
            });
        }
        // Called after all columns exist, since it needs the DocID column already in the grid.
        KeepDocIdInFront();
        // The views menu goes on the grid's bar beside the view picker, once.
        if (GridBar.Child is Panel bar && !bar.Children.OfType<Button>().Any(b => Equals(b.Tag, nameof(ViewMenuButton))))
            bar.Children.Add(ViewMenuButton());
    }

    // The DocID cells read as links: in the brand colour, underlined under the pointer
    private Style DocIdLinkStyle(Style basedOn)
    {
        var style = new Style(typeof(TextBlock), basedOn);
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, FindResource("Brand")));
        style.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));
        var over = new Trigger { Property = IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline));
        style.Triggers.Add(over);
        return style;
    }

    // The cell's style, plus the highlighting from the field's values
    private Style HighlightStyle(int index, string header)
    {
        var style = new Style(typeof(DataGridCell), (Style)FindResource("GridCell"));
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            new Binding($"Cells[{index}]") { Converter = FindHighlight.Instance, ConverterParameter = header, Mode = BindingMode.OneWay }));
        return style;
    }

    // The header: the field's name (and its icon, for the ones the user can't edit)
    private object HeaderFor(ColumnDef column)
    {
        var name = new TextBlock { Text = column.Header };
        // The lock icon shows only for a locked field; built-in columns are read-only but have no
        // field, so they get none.
        if (!column.Info.CanEdit && column.Info.Field is { Locked: true })
            name.Inlines.Add(new Run("  \uE72E") { FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 9, Foreground = (Brush)FindResource("AmberText") });
        var label = new StackPanel { Orientation = Orientation.Horizontal };
        label.Children.Add(name);
        label.Children.Add(new TextBlock { Style = (Style)FindResource("SortArrow") });   // the sort direction, set in code
        label.Children.Add(HeaderFilterButton(column));
        // Without the filter row the header is just the label; with it, the label sits above a
        // text box.
        if (FilterRowToggle.IsChecked != true) return label;

        // The filter row: shown only when switched on
        var box = new TextBox
        {
            Text = _quickText.GetValueOrDefault(column.Header, ""),
            Height = 22, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(3, 1, 3, 1),
            FontWeight = FontWeights.Normal, VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = (Brush)FindResource("Line"),
            ToolTip = "Type to filter. Text finds values containing it; =x exactly; !x leaves x out; >x, <x and a..b compare; blank finds empty values.",
            Tag = column,
        };
        box.TextChanged += (_, _) =>
        {
            // After a moment's pause, so typing doesn't query on each letter
            _quickText[column.Header] = box.Text;
            // Restarting the timer pushes the query back on each keystroke; only a pause lets it
            // fire.
            _quickTimer.Stop();
            _quickTimer.Start();
        };
        var cell = new StackPanel { MinWidth = 40 };
        cell.Children.Add(label);
        cell.Children.Add(box);
        return cell;
    }

    // A default width for a field, by the kind of values it holds
    private static double WidthFor(FieldType type) => type switch
    {
        FieldType.Flag => 70,
        FieldType.Integer or FieldType.Decimal => 90,
        FieldType.Date or FieldType.YesNo => 85,
        FieldType.DateTime => 135,
        FieldType.LongText => 220,
        _ => 130,
    };

    // The first column: a cell per document, holding its checkbox
    private DataGridTemplateColumn CheckColumn()
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Click fires for user toggles only, so programmatic check changes do not call
        // UpdateChecked.
        check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => UpdateChecked()));
        return new DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = check },
            Width = 26, CanUserResize = false, CanUserSort = false, CanUserReorder = false,
        };
    }

    // The narrow cell between the checkboxes and the columns: the native file's icon
    private DataGridTemplateColumn IconColumn()
    {
        var template = new FrameworkElementFactory(typeof(TextBlock));
        template.SetBinding(TextBlock.TextProperty, new Binding("Glyph"));
        template.SetBinding(TextBlock.ForegroundProperty, new Binding("GlyphBrush"));
        template.SetValue(TextBlock.FontFamilyProperty, (System.Windows.Media.FontFamily)FindResource("IconFont"));
        template.SetValue(TextBlock.FontSizeProperty, 14.0);
        template.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        template.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var header = new TextBlock { Text = "\uE7C3", /* Page */ FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), Foreground = System.Windows.Media.Brushes.DimGray };
        return new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate { VisualTree = template },
            Width = 26, CanUserResize = false, CanUserSort = false, CanUserReorder = false,
        };
    }

    // The family line marking a document with children, its family on each side of it
    private DataGridTemplateColumn FamilyColumn()
    {
        var visible = new System.Windows.Controls.BooleanToVisibilityConverter();
        var template = new FrameworkElementFactory(typeof(Grid));
        // Fixed 22 height with top and bottom bars of 11 each, so the two bars together span the
        // whole cell.
        template.SetValue(FrameworkElement.HeightProperty, 22.0);
        template.SetValue(FrameworkElement.WidthProperty, 16.0);

        // Grey lines, bolder and in the brand colour for the selected document's family
        Style LineStyle(DependencyProperty thick, double normal, double bold)
        {
            var style = new Style(typeof(Shape));
            style.Setters.Add(new Setter(Shape.FillProperty, new SolidColorBrush(Media.Color.FromRgb(169, 182, 199))));
            style.Setters.Add(new Setter(thick, normal));
            var marked = new DataTrigger { Binding = new Binding("InSelectedFamily"), Value = true };
            marked.Setters.Add(new Setter(Shape.FillProperty, (Brush)FindResource("Brand")));
            marked.Setters.Add(new Setter(thick, bold));
            style.Triggers.Add(marked);
            return style;
        }
        var barStyle = LineStyle(FrameworkElement.WidthProperty, 1.5, 2.5);

        FrameworkElementFactory Bar(string binding, VerticalAlignment align)
        {
            var element = new FrameworkElementFactory(typeof(Rectangle));
            element.SetValue(FrameworkElement.StyleProperty, barStyle);
            element.SetValue(FrameworkElement.HeightProperty, 11.0);
            element.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            // Bars sit 5 from the left; the 8-wide dot at 1.75 is centred near the same line.
            element.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 0, 0));
            element.SetValue(FrameworkElement.VerticalAlignmentProperty, align);
            element.SetBinding(VisibilityProperty, new Binding(binding) { Converter = visible });
            return element;
        }
        template.AppendChild(Bar("FamilyUp", VerticalAlignment.Top));
        template.AppendChild(Bar("FamilyDown", VerticalAlignment.Bottom));
        var parent = new FrameworkElementFactory(typeof(Ellipse));
        parent.SetValue(FrameworkElement.StyleProperty, LineStyle(FrameworkElement.WidthProperty, 7, 8));
        parent.SetValue(FrameworkElement.HeightProperty, 8.0);
        parent.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        parent.SetValue(FrameworkElement.MarginProperty, new Thickness(1.75, 0, 0, 0));
        parent.SetBinding(VisibilityProperty, new Binding("FamilyParent") { Converter = visible });
        template.AppendChild(parent);
        var child = new FrameworkElementFactory(typeof(Rectangle));
        child.SetValue(FrameworkElement.StyleProperty, LineStyle(FrameworkElement.HeightProperty, 1.5, 2.5));
        child.SetValue(FrameworkElement.WidthProperty, 7.0);
        child.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        child.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 0, 0));
        child.SetBinding(VisibilityProperty, new Binding("FamilyChild") { Converter = visible });
        template.AppendChild(child);

        // No side padding, so a family's lines join one cell to the next
        var style = new Style(typeof(DataGridCell), (Style)FindResource("GridCell"));
        // Zero vertical padding lets the bars of neighbouring rows meet.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 0, 0)));
        return new DataGridTemplateColumn
        {
            Header = new TextBlock { Text = "\uE902", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), Foreground = System.Windows.Media.Brushes.DimGray, ToolTip = "Families" },
            CellTemplate = new DataTemplate { VisualTree = template },
            CellStyle = style,
            Width = 20, CanUserResize = false, CanUserSort = false, CanUserReorder = false,
        };
    }

    // Fetches the page of values each row once it scrolls into view
    private void Bind(long[] ids)
    {
        var project = _project!;
        // The row source is rebuilt with the current checked set and family roots, so checks
        // survive a resort when they are keyed by row rather than by position.
        _rows = new VirtualRows(ids, rows => project.Grid.Rows(rows, _systemShown), FormatRow, IconFor, _checked, _familyRoots);
        _rebinding = true;
        try
        {
            // Rebinding clears the grid's selection; the flag keeps that from counting as a move
            if (DocGrid.SelectedItem != null) DocGrid.UnselectAll();
            DocGrid.ItemsSource = _rows;
        }
        finally { _rebinding = false; }
        UpdatePosition();
    }

    // A row's text for each column
    private string?[] FormatRow(GridRow row)
    {
        // One string per column in _columns, matching the Cells[i] bindings.
        var cells = new string?[_columns!.Count];
        for (int i = 0; i < cells.Length; i++) cells[i] = _columns[i].Value(row);
        return cells;
    }

    // An icon for a row's file, from its native's file name, or its extension field
    private (string Glyph, Brush Brush) IconFor(GridRow row)
    {
        // A null native path becomes an empty string, so GetExtension returns empty and the
        // extension field is tried next.
        var name = System.IO.Path.GetExtension(row.NativePath ?? "");
        if (string.IsNullOrEmpty(name) && _extensionIndex >= 0 && _extensionIndex < row.Values.Length)
            name = row.Values[_extensionIndex] as string;
        return FileIcons.For(name);
    }

    // The grid's columns, sorted by name when the settings ask for it
    private IReadOnlyList<ColumnInfo> ColumnInfos => AppSettings.Current.SortFieldLists
        ? _columns!.Select(c => c.Info).OrderBy(c => c.Name, NaturalOrder.Instance).ToList()
        : _columns!.Select(c => c.Info).ToList();

    // The column a menu command works on: the right-clicked one, else the focused cell's
    private ColumnInfo? CurrentColumn
    {
        get
        {
            if (_menuColumn != null) return _menuColumn;   // right-clicked: that's the target
            var column = DocGrid.CurrentColumn;
            // Columns without a numeric SortMemberPath, and any index past the end after a
            // rebuild, give null.
            if (column?.SortMemberPath == null || !int.TryParse(column.SortMemberPath, out var index)
                || index >= _columns!.Count)
                return null;                                // the record's own column: fixed
            return _columns[index].Info;
        }
    }

    // The view's own filter, plus anything typed into a header since
    private FilterNode? CurrentFilter()
    {
        // _filterOff drops only the typed and header filters; the view's filter still applies.
        var filter = _filterOff ? null : SetFilter();
        return filter == null ? _viewFilter
            : _viewFilter == null ? filter
            : new FilterGroup([_viewFilter, filter]);
    }

    // What the header text asks for, as one filter, or null if nothing's typed
    private FilterNode? SetFilter()
    {
        var all = new List<FilterNode>();
        if (_filter != null) all.Add(_filter);
        // Typed quick filters and header filters are combined; none of them replaces another.
        all.AddRange(_quick.Values);   // typed filters and header filters join forces
        all.AddRange(_headerFilters.Values);
        return all.Count switch
        {
            0 => null,
            1 => all[0],
            _ => new FilterGroup(all),     // several: all of them must hold
        };
    }

    // Reloads the document ids in the chosen order, keeping what's checked and the matching row
    private async Task<bool> Resort(GridSort sort, string message, bool keepSelection = false)
    {
        // These values are read on the UI thread before the background work, which must not touch
        // window state.
        var path = _project!.FilePath;
        var filter = CurrentFilter();
        var families = _includeFamilies;
        // Only the row id is kept, since the row objects are replaced by Bind.
        var selectedRow = keepSelection ? (DocGrid.SelectedItem as RowView)?.Row.RowId : null;
        BusyText.Text = message;
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            var (ids, roots, count) = await Task.Run(() =>
            {
                // The background work opens its own connection to the file, so the UI's project
                // object is never used from another thread.
                using var project = Project.Open(path);
                return (project.Grid.RowIds(sort, filter, families), project.Grid.FamilyRoots(), project.Documents.Count);
            });
            // Compares paths: if another project was opened, or the project closed, while sorting,
            // the results are dropped and false is returned.
            if (_project?.FilePath != path) return false;       // the project changed while it sorted
            PerfMarks.Mark("resort: background read");
            // State is updated only after the read succeeded, so a failed sort leaves the old
            // order and filters in place.
            _sort = sort;
            _familyRoots = roots;
            _total = count;
            PerfMarks.Mark("resort: fields");
            Bind(ids);
            UpdateFilterStrip();
            PerfMarks.Mark("resort: bind + strip");
            if (selectedRow is long row)
            {
                var index = _rows!.IndexOfRow(row);
                // The row may be filtered out of the new order; then no row is selected.
                if (index >= 0)
                {
                    DocGrid.SelectedIndex = index;
                    DocGrid.ScrollIntoView(_rows[index]);
                }
            }
            // Runs even when nothing was reselected, so panels follow the new selection or its
            // absence.
            SelectionMoved();
            return true;
        }
        catch (KeyNotFoundException)            // a filter used a field a merge left out
        {
            _filter = null;
            _viewFilter = null;
            _viewName = null;
            _quick.Clear();
            _quickText.Clear();
            _headerFilters.Clear();
            StatusText.Text = "The filter used a field that no longer exists, so it was cleared.";
            // Every filter was cleared first, so the retry cannot hit the same missing field and
            // loop.
            return await Resort(sort, message, keepSelection);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or SqliteException or ArgumentException)
        {
            ShowError("The grid couldn't be updated.", ex);
            return false;
        }
        finally { BusyOverlay.Visibility = Visibility.Collapsed; }
    }

    // Puts the grid back in load order
    private async void LoadOrder_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        if (await Resort(GridSort.LoadOrder, "Clearing the sort…", keepSelection: true))
        {
            // Only after a successful resort, so a failed one keeps the arrows matching the order
            // shown.
            foreach (var column in DocGrid.Columns)     // the sort is gone, so none of them is
                column.SortDirection = null;
            StatusText.Text = "Sort cleared: documents are in the order they were loaded";
        }
    }

    // Opens the Help page in the backstage
    private void ShowHelpPage()
    {
        BackstageTabs.SelectedItem = HelpTab;
        Backstage.IsOpen = true;
    }
}
