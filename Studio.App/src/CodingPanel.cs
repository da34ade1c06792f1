/*
 * Builds and runs a one-document coding form in WPF from the project's chosen coding layout, then
 * saves what is typed back to the document's row. Show, Reload, UseLayout and ShowPreview first
 * set the shared state (project, layout, row, document id). Each then ends in Fill, which rebuilds
 * the form. While it builds, every editable field registers a reader, and most fields also
 * register a setter, keyed by field name. SaveValues pulls every reader into one value map, checks
 * the layout's required fields, and hands the map to SaveCoding. The _filling flag marks updates
 * made by the code itself, so they neither count as edits nor re-trigger layout switching. The
 * _dirty flag marks unsaved user edits, so moving to another document can offer to save first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// Codes one document at a time from a layout the project's made: each
/// section a block of fields, with a row of buttons and a document list to
/// move through them.
internal sealed partial class CodingPanel : UserControl
{
    /// <summary>
    /// Fold state per section name, case-insensitive, kept across Fill rebuilds and document
    /// changes so a section stays as the user left it; a name not in here falls back to the
    /// layout's Collapsed setting.
    /// </summary>
    private readonly Dictionary<string, bool> _folded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by ShowPreview and not cleared anywhere in this class; while it is set, Fill leaves both
    /// save buttons off and Save does nothing.
    /// </summary>
    private CodingLayout? _preview;

    private readonly ComboBox _layouts = new() { Height = 26, MinWidth = 150, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _doc = new() { FontWeight = FontWeights.SemiBold, FontSize = 14,
        TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _position = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holds one element per layout category and is emptied and rebuilt by each Fill; the rest of
    /// the panel is built once in the constructor.
    /// </summary>
    private readonly StackPanel _form = new() { Margin = new Thickness(12, 6, 12, 12) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 6, 12, 0), MinHeight = 18 };
    private readonly Button _save;
    private readonly Button _saveNext;
    /// Field name → a way to pull its value back out of the form.
    private readonly Dictionary<string, Func<object?>> _readers = new(StringComparer.OrdinalIgnoreCase);
    /// …and back: fill the form with a value, e.g. after a new choice is added.
    private readonly Dictionary<string, Action<object?>> _setters = new(StringComparer.OrdinalIgnoreCase);

    private Project? _project;
    private CodingLayout? _layout;
    /// <summary>
    /// Row of the document shown; null means no row, which keeps saving off and starts every field
    /// from the layout's default.
    /// </summary>
    private long? _rowId;
    private string? _docId;
    /// <summary>
    /// Set by Changed on a user edit, cleared by Fill and by a successful save; Show reads it to
    /// decide whether to ask about saving.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while the code itself sets controls or the picker, so their change events neither mark
    /// the form dirty nor call UseLayout.
    /// </summary>
    private bool _filling;

    /// The close button in the top corner was pressed; the host closes the pane.
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Carries the row id, and is raised only when a save changed at least one value.
    /// </summary>
    public event EventHandler<long>? Saved;
    /// Move through the document list without going through the Documents grid.
    public event EventHandler<int>? StepRequested;
    public event EventHandler? EditLayoutsRequested;
    /// A choice added from here shows everywhere the field's choices do.
    public event EventHandler? FieldAdded;

    /// The layout shown now.
    public long? LayoutId => _layout?.Id;

    /// <summary>
    /// Builds the fixed frame once: header with close, layout picker and link, document name with
    /// position, the scrolling form, and a footer with status and buttons.
    /// </summary>
    public CodingPanel()
    {
        Background = Brushes.White;
        _position.Foreground = (Brush)Application.Current.FindResource("TextMuted");

        Button close = new()
        {
            Content = "\uE711",
            Style = (Style)Application.Current.FindResource("IconButton"),
            ToolTip = "Close the coding layout",
        };
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        DockPanel top = new() { Margin = new Thickness(12, 8, 6, 4) };
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(new TextBlock { Text = "Coding", FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });

        DockPanel picker = new() { Margin = new Thickness(12, 2, 12, 6) };
        Button edit = new()
        {
            Content = "Coding layouts…",
            Style = (Style)Application.Current.FindResource("TextLink"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Make or change coding layouts",
        };
        edit.Click += (_, _) => EditLayoutsRequested?.Invoke(this, EventArgs.Empty);
        DockPanel.SetDock(edit, Dock.Right);
        picker.Children.Add(edit);
        _layouts.ToolTip = "The coding layout: which fields show here";
        // Reload and ShowPreview replace ItemsSource and SelectedItem under _filling; without this
        // check, each refresh would call UseLayout, which calls Reload again.
        _layouts.SelectionChanged += (_, _) =>
        {
            if (_filling) return;
            if (_layouts.SelectedItem is CodingLayout l) UseLayout(l.Id);
        };
        picker.Children.Add(_layouts);

        DockPanel head = new() { Margin = new Thickness(12, 4, 12, 0) };
        DockPanel.SetDock(_position, Dock.Right);
        head.Children.Add(_position);
        head.Children.Add(_doc);

        _save = ToolUi.Button("Save", (_, _) => Save(false), false, 0);
        _save.ToolTip = "Save the tags on this document (Ctrl+S)";
        _saveNext = ToolUi.Button("Save and next", (_, _) => Save(true), true, 0);
        _saveNext.ToolTip = "Save, then go to the next document in the list (Ctrl+Enter)";
        Button previous = new() { Content = "\uE76B", Style = (Style)Application.Current.FindResource("IconButton"), ToolTip = "Previous document" };
        AutomationProperties.SetName(previous, "Previous document");
        previous.Click += (_, _) => StepRequested?.Invoke(this, -1);
        Button next = new() { Content = "\uE76C", Style = (Style)Application.Current.FindResource("IconButton"), ToolTip = "Next document, without saving" };
        AutomationProperties.SetName(next, "Next document");
        next.Click += (_, _) => StepRequested?.Invoke(this, 1);
        DockPanel buttons = new() { Margin = new Thickness(12, 8, 12, 10) };
        StackPanel step = new() { Orientation = Orientation.Horizontal };
        step.Children.Add(previous);
        step.Children.Add(next);
        DockPanel.SetDock(step, Dock.Right);
        buttons.Children.Add(step);
        StackPanel save = new() { Orientation = Orientation.Horizontal };
        save.Children.Add(_saveNext);
        save.Children.Add(_save);
        buttons.Children.Add(save);

        DockPanel shell = new();
        // Top-docked items stack in this order, the footer docks to the bottom, and the scroll
        // viewer is added last so it fills the space left between them.
        foreach (UIElement e in new UIElement[] { top, picker, new Border { Height = 1, Background = (Brush)Application.Current.FindResource("LineLight") }, head })
        {
            DockPanel.SetDock(e, Dock.Top);
            shell.Children.Add(e);
        }
        StackPanel footer = new();
        footer.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.FindResource("LineLight") });
        footer.Children.Add(_status);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);
        shell.Children.Add(new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = shell;

        // Handled on the preview pass, so the shortcuts work even when a multi-line box has focus;
        // Ctrl+Enter then saves rather than adding a line. Modifiers must be exactly Control, so
        // Ctrl+Shift+S does not save.
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter) { Save(true); e.Handled = true; }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S) { Save(false); e.Handled = true; }
        };
    }

    /// <summary>
    /// Called by the host on each move. The prompt runs first, while the readers still belong to
    /// the old document's form. Then the new state is stored, layouts are re-read only when the
    /// project changed, and the form is rebuilt.
    /// </summary>
    public void Show(Project project, long? rowId, string docId, int index, int count)
    {
        // Asks only when there are unsaved edits and the row changes inside the same project; in
        // any other case Fill below rebuilds the form and the edits are not saved.
        if (_dirty && _project is not null && _rowId is { } old && rowId != old && project == _project &&
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question, "Save the tags on " + _docId + "?",
                "You changed it and moved to another document.", primary: "Save", secondary: "Don't save") ==
            IdDialogChoice.Primary)
            SaveValues(old, _docId!);

        bool changedProject = project != _project;
        _project = project;
        _rowId = rowId;
        _docId = docId;
        if (changedProject) { _layout = null; Reload(); }

        // Position is 1-based with group separators, e.g. index 1203 of 3000 reads "1,204 of
        // 3,000" in an English culture; it is blank with no row or a zero count.
        _position.Text = rowId is null || count == 0 ? "" : $"{index + 1:N0} of {count:N0}";
        Fill();
    }

    /// The project's layouts, re-read in case one's been made, renamed or deleted.
    public void Reload()
    {
        _filling = true;
        try
        {
            IReadOnlyList<CodingLayout> layouts = _project?.CodingLayouts.All() ?? Array.Empty<CodingLayout>();
            _layouts.ItemsSource = layouts;
            _layouts.DisplayMemberPath = nameof(CodingLayout.Name);
            // Zero when neither a current nor an in-use layout is set, which then falls through to
            // the first layout in the list.
            long wanted = _layout?.Id ?? _project?.CodingLayouts.InUse ?? 0;
            _layout = layouts.FirstOrDefault(l => l.Id == wanted) ?? layouts.FirstOrDefault();
            _layouts.SelectedItem = _layout;
        }
        finally { _filling = false; }
        Fill();
    }

    /// <summary>
    /// Stores the choice as the project's InUse layout and sets _layout, so Reload finds it by id,
    /// reselects it and rebuilds the form.
    /// </summary>
    public void UseLayout(long id)
    {
        if (_project is null) return;
        _layout = _project.CodingLayouts.Get(id);
        _project.CodingLayouts.InUse = id;
        Reload();
    }

    private void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.Foreground = (Brush)Application.Current.FindResource(problem ? "Danger" : "TextMuted");
    }

    /// One field: its name (required ones say so) and its control.
    private FrameworkElement FieldCell(CodingField cf, Field field, object? value)
    {
        StackPanel cell = new() { Margin = new Thickness(0, 0, 12, 0) };

        TextBlock name = new()
        {
            Text = cf.Shown + (cf.Required ? " *" : ""),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };
        bool locked = field.Locked || cf.ReadOnly;
        if (cf.Required) name.ToolTip = "Must be filled in before saving";
        if (cf.ReadOnly)
        { name.Text += "  (read only)"; name.ToolTip = "Shown here to read; it can't be changed on this layout"; }
        // Set last, so a locked field's tooltip wins over the required and read-only ones.
        if (field.Locked) name.ToolTip = "This field is locked, so it can't be coded here";
        cell.Children.Add(name);

        /// What's on screen now, before any editing.
        Func<object?> show = () => value;
        // show keeps returning the original value unless Control replaces it through its out
        // parameter with a reader of the live control.
        cell.Children.Add(locked ? ReadOnlyValue(field, value) : Control(field, value, out show));
        if (!string.IsNullOrWhiteSpace(cf.Help))
        {
            cell.Children.Add(new TextBlock
            {
                Text = cf.Help.Trim(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = (Brush)Application.Current.FindResource("TextMuted"),
            });
        }

        // Keyed by field name, so a field placed twice in one layout keeps only the later cell's
        // reader.
        if (!locked) _readers[field.Name] = show;
        return cell;
    }

    /// A section's name as the thing to click: a chevron and the name, folding
    /// its fields away or opening them again.
    private FrameworkElement Category(CodingSection section, FrameworkElement body)
    {
        bool folded = _folded.TryGetValue(section.Name, out bool f) ? f : section.Collapsed;

        TextBlock chevron = new()
        {
            FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 8, 0),
        };
        StackPanel line = new() { Orientation = Orientation.Horizontal };
        line.Children.Add(chevron);
        line.Children.Add(new TextBlock { Text = section.Name, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("Brand") });

        /// A quiet header without button chrome, with a transparent background so
        /// the whole line is hit rather than the exact letters.
        ControlTemplate none = new(typeof(Button));
        FrameworkElementFactory area = new(typeof(Border));
        area.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        area.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        none.VisualTree = area;

        Button head = new()
        {
            Content = line,
            Template = none,
            Cursor = Cursors.Hand,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, _form.Children.Count == 0 ? 2 : 14, 0, 0),
        };
        AutomationProperties.SetName(head, section.Name);

        // Brings the body, the chevron and the tooltip in line with the current folded value; it
        // runs once now and again on each click.
        void Apply()
        {
            body.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
            chevron.Text = folded ? "\uE76C" : "\uE70D";
            head.ToolTip = folded ? "Open this category" : "Fold this category up";
        }
        Apply();
        // Saved in _folded so the next Fill, such as after adding a choice or moving to a new
        // document, keeps the fold.
        head.Click += (_, _) => { folded = !folded; _folded[section.Name] = folded; Apply(); };

        StackPanel group = new();
        group.Children.Add(head);
        group.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.FindResource("LineLight"),
            Margin = new Thickness(0, 4, 0, 0) });
        group.Children.Add(body);
        return group;
    }

    /// Builds the form: each category of the layout with its fields in the category's columns, filled in
    /// from the document's values (a field the document has no value in starts as the layout says).
    private void Fill()
    {
        // Clearing readers, setters and _dirty means anything typed and not saved is lost; Extras
        // takes a snapshot first for that reason.
        _form.Children.Clear();
        _readers.Clear();
        _setters.Clear();
        _dirty = false;
        _doc.Text = _docId ?? "";
        // Saving needs a project, a layout and a row, and no preview; without a row the form still
        // shows, but only as defaults.
        _save.IsEnabled = _saveNext.IsEnabled = _preview is null && _project is not null && _layout is not null && _rowId is not null;
        if (_project is null || _layout is null)
        {
            SetStatus(_project is null ? "" : "No coding layout yet. Use Coding layouts… to make one.");
            return;
        }
        var fields = _project.Fields.All;
        var row = _rowId is { } id ? _project.Grid.Rows([id]).FirstOrDefault() : null;
        // Row values line up by position with Fields.All, so this finds the field's index by id
        // and stops at the shorter of the two. For example, with fields [A, B, C] and values [1,
        // 2], C gets null.
        object? ValueOf(Field field)
        {
            for (int i = 0; row is not null && i < fields.Count && i < row.Values.Length; i++)
                if (fields[i].Id == field.Id) return row.Values[i];
            return null;
        }
        _filling = true;
        try
        {
            foreach (var (section, cells) in _layout.Categories())
            {
                // A section with zero or negative columns is laid out as a single column.
                var body = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Max(1, section.Columns) };
                foreach (var cf in cells)
                    if (_project.Fields.Find(cf.FieldName) is { } field)
                        body.Children.Add(FieldCell(cf, field, ValueOf(field) ?? StartAs(field, cf.Default)));
                // A section with an empty name has no header, so its fields always show and can't
                // be folded.
                _form.Children.Add(section.Name.Length == 0 ? body : Category(section, body));
            }
        }
        finally { _filling = false; }
        SetStatus("");
    }

    /// The value a field starts as, from the layout's text for it (null when it doesn't read as one).
    private static object? StartAs(Field field, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return field.Type switch
            {
                FieldType.YesNo => text.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase),
                FieldType.MultiValue => text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                FieldType.Date => DateOnly.TryParse(text, out DateOnly day) ? day : null,
                _ => Parse(field, text),
            };
        }
        catch (ArgumentException) { return null; }
    }

    /// Shows a layout as it will look, with saving turned off.
    public void ShowPreview(Project project, CodingLayout layout, long? rowId, string? docId)
    {
        _preview = layout;
        _project = project;
        _layout = layout;
        _rowId = rowId;
        _docId = docId;
        _filling = true;
        try
        {
            _layouts.ItemsSource = new[] { layout };
            _layouts.DisplayMemberPath = "Name";
            _layouts.SelectedItem = layout;
        }
        finally { _filling = false; }
        _layouts.IsEnabled = false;
        _position.Text = "Preview";
        Fill();
        _save.IsEnabled = _saveNext.IsEnabled = false;
        _doc.Text = docId ?? "Example document";
    }

    /// How wide this layout wants to be: wide enough for its widest section's columns.
    public double PreferredWidth
    {
        // Categories yields pairs whose first item is the section; DefaultIfEmpty(1) makes a
        // layout with no sections 330 wide. Otherwise one column gives 330, two give 520, and any
        // other count gives 700.
        get
        {
            if (_layout is not { } l) return 330;
            int most = l.Categories().Select(c => c.Item1.Columns).DefaultIfEmpty(1).Max();
            return most switch { 1 => 330, 2 => 520, _ => 700 };
        }
    }

    /// Any edit marks the form as not saved yet.
    private void Changed()
    {
        if (_filling) return;
        _dirty = true;
        SetStatus("Not saved yet");
    }

    /// The field's control, already wired so editing it marks the form dirty.
    private FrameworkElement Control(Field field, object? value, out Func<object?> read)
    {
        switch (CodingLayoutStore.ControlFor(field.Type))
        {
            case CodingControl.RadioButton:
            {
                // A fresh group name for each field and each build keeps radio buttons of
                // different fields from clearing each other.
                string group = Guid.NewGuid().ToString("N");
                WrapPanel panel = new();
                var buttons = new List<RadioButton>();
                // Fill has already returned early when _project is null, and this is only reached
                // from Fill through FieldCell.
                foreach (string choice in _project!.Fields.OrderedChoices(field.Name))
                {
                    RadioButton radio = new()
                    {
                        Content = choice,
                        GroupName = group,
                        Margin = new Thickness(0, 2, 14, 2),
                        IsChecked = string.Equals(value as string, choice, StringComparison.OrdinalIgnoreCase),
                    };
                    // Checked fires on the newly selected button; the clear action calls Changed
                    // itself because unchecking raises no Checked.
                    radio.Checked += (_, _) => Changed();
                    buttons.Add(radio);
                    panel.Children.Add(radio);
                }
                StackPanel box = new();
                box.Children.Add(panel);
                box.Children.Add(Extras(field, () => { foreach (RadioButton b in buttons) b.IsChecked = false; Changed(); }));
                // Gives the checked choice's text, or null when none is checked.
                read = () => (buttons.FirstOrDefault(b => b.IsChecked == true)?.Content as string);
                _setters[field.Name] = v => { foreach (RadioButton b in buttons) b.IsChecked = string.Equals(v as string, (string)b.Content, StringComparison.OrdinalIgnoreCase); };
                return box;
            }
            case CodingControl.CheckBox:
            {
                // The value is expected as a string array; any other type starts with nothing
                // ticked.
                HashSet<string> chosen = new(value as string[] ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                WrapPanel panel = new();
                var boxes = new List<CheckBox>();
                foreach (string choice in _project!.Fields.OrderedChoices(field.Name))
                {
                    CheckBox box = new()
                    {
                        Content = choice,
                        Margin = new Thickness(0, 2, 14, 2),
                        IsChecked = chosen.Contains(choice),
                    };
                    // Click fires on user toggles, not when the setter or clear action sets
                    // IsChecked from code, so restoring choices doesn't mark the form dirty.
                    box.Click += (_, _) => Changed();
                    boxes.Add(box);
                    panel.Children.Add(box);
                }
                StackPanel host = new();
                host.Children.Add(panel);
                host.Children.Add(Extras(field, () => { foreach (CheckBox b in boxes) b.IsChecked = false; Changed(); }));
                // Gives an empty array, not null, when nothing is ticked; the order follows the
                // choice list, not the order of clicks.
                read = () => boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToArray();
                _setters[field.Name] = v => { foreach (CheckBox b in boxes) b.IsChecked = (v as string[])?.Contains((string)b.Content, StringComparer.OrdinalIgnoreCase) == true; };
                return host;
            }
            case CodingControl.YesNoRequiredChoice:
            {
                string group = Guid.NewGuid().ToString("N");
                RadioButton yes = new()
                {
                    Content = "Yes",
                    GroupName = group,
                    Margin = new Thickness(0, 2, 14, 2),
                    IsChecked = value is true,
                };
                RadioButton no = new()
                {
                    Content = "No",
                    GroupName = group,
                    Margin = new Thickness(0, 2, 14, 2),
                    IsChecked = value is false,
                };
                yes.Checked += (_, _) => Changed();
                no.Checked += (_, _) => Changed();
                Button clear = new() { Content = "Clear", Style = (Style)Application.Current.FindResource("TextLink"), VerticalAlignment = VerticalAlignment.Center };
                clear.Click += (_, _) => { yes.IsChecked = no.IsChecked = false; Changed(); };
                StackPanel box = new() { Orientation = Orientation.Horizontal };
                box.Children.Add(yes);
                box.Children.Add(no);
                box.Children.Add(clear);
                // Three states: true, false, or null once Clear has unchecked both.
                read = () => yes.IsChecked == true ? true : no.IsChecked == true ? false : null;
                _setters[field.Name] = v => { yes.IsChecked = v is true; no.IsChecked = v is false; };
                return box;
            }
            case CodingControl.Calendar:
            {
                // A DateOnly shows at midnight and a DateTime shows by its date; any other type
                // leaves the picker blank.
                DatePicker picker = new()
                {
                    SelectedDate = value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (value as DateTime?)?.Date,
                    Width = 160,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                picker.SelectedDateChanged += (_, _) => Changed();
                // The time part of a picked date is dropped and dates travel as DateOnly; a date-time
                // whose day is kept keeps its time.
                read = () => picker.SelectedDate is { } v ? value is DateTime t && t.Date == v.Date ? t : DateOnly.FromDateTime(v) : (object?)null;
                // Also overwrites the captured value, so a later read compares against the
                // restored date-time rather than the one first loaded.
                _setters[field.Name] = v => picker.SelectedDate = (value = v) is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (v as DateTime?)?.Date;
                return picker;
            }
            default:
            {
                CodingControl type = CodingLayoutStore.ControlFor(field.Type);
                TextBox box = new()
                {
                    Text = Show(value),
                    MinHeight = type == CodingControl.MultiLineText ? 80 : 26,
                    AcceptsReturn = type == CodingControl.MultiLineText,
                    TextWrapping = type == CodingControl.MultiLineText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    VerticalScrollBarVisibility = type == CodingControl.MultiLineText ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                    VerticalContentAlignment = type == CodingControl.MultiLineText ? VerticalAlignment.Top : VerticalAlignment.Center,
                    ToolTip = type switch
                    {
                        CodingControl.MultiChoiceTime => "A date and time, e.g. 03/14/2024 09:30",
                        CodingControl.Time => "A time, e.g. 09:30",
                        CodingControl.Number => "A number",
                        _ => null,
                    },
                };
                box.TextChanged += (_, _) => Changed();
                // Throws ArgumentException on text that doesn't fit the type; SaveValues and the
                // add-choice handler both catch it.
                read = () => Parse(field, box.Text);
                // Strings go back as typed; other values are formatted the same way the box first
                // showed them.
                _setters[field.Name] = v => box.Text = (v as string) ?? Show(v);
                return box;
            }
        }
    }

    /// A field the layout shows but won't let be filled in: read, kept.
    private FrameworkElement ReadOnlyValue(Field field, object? value)
    {
        TextBox text = new() { Text = ShowReadOnly(value), IsReadOnly = true, IsTabStop = false,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        _setters[field.Name] = v => text.Text = ShowReadOnly(v);
        return text;
    }

    /// How a value reads when nobody can change it here.
    private static string ShowReadOnly(object? value) => value switch
    {
        bool b => b ? "Yes" : "No",
        DateOnly d => d.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
        string[] many => String.Join("; ", many),
        _ => Show(value),
    };

    /// Clear — and make a new choice, for the fields that have a list.
    private FrameworkElement Extras(Field field, Action clear)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        Button none = new() { Content = "Clear", Style = (Style)Application.Current.FindResource("TextLink"), Margin = new Thickness(0, 0, 12, 0) };
        none.Click += (_, _) => clear();
        row.Children.Add(none);

        Button add = new() { Content = "Add a choice…", Style = (Style)Application.Current.FindResource("TextLink") };
        // Takes a snapshot of every reader, adds the choice, tells the host, rebuilds the form so
        // the new choice appears, restores the snapshot, and then puts back the dirty flag.
        add.Click += (_, _) =>
        {
            string? name = IdDialog.Ask(Window.GetWindow(this), "Add a choice to " + field.Name,
                "The new choice:", "", "Add");
            if (String.IsNullOrWhiteSpace(name) || _project is null) return; // cancelled
            try
            {
                // Keep what's typed, to put back once the form is rebuilt.
                var typed = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach ((string n, Func<object?> r) in _readers)
                { try { typed[n] = r(); } catch (ArgumentException) { } }

                _project.Fields.AddChoice(field.Name, name.Trim());
                FieldAdded?.Invoke(this, EventArgs.Empty);

                // Fill clears _dirty, and Restore runs under _filling, so neither marks the form
                // changed; the flag is put back by hand.
                bool keepDirty = _dirty;
                Fill();
                Restore(typed);
                if (keepDirty) Changed();
            }
            catch (ArgumentException ex) { SetStatus(ex.Message, true); }
        };
        row.Children.Add(add);
        return row;
    }

    /// Fill boxes back in after a rebuild, e.g. once a new choice appears.
    private void Restore(Dictionary<string, object?> values)
    {
        _filling = true;
        try
        {
            foreach ((string name, object? value) in values)
                if (_setters.TryGetValue(name, out Action<object?>? set)) set(value);
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// A DateTime at midnight shows as date only, and other DateTimes show with seconds. A decimal
    /// uses the current culture to match Parse, and other formattable values use the invariant
    /// culture.
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "",
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "MM/dd/yyyy" : "MM/dd/yyyy HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        decimal m => m.ToString(System.Globalization.CultureInfo.CurrentCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// What the box says, in the type the field says, for SaveCoding to check.
    private static object? Parse(Field field, string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        System.Globalization.CultureInfo[] cultures = { System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CultureInfo.CurrentCulture };
        switch (field.Type)
        {
            case FieldType.WholeNumber:
                if (long.TryParse(text, System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture, out long whole)) return whole;
                throw new ArgumentException(field.Name + " needs a whole number.");
            case FieldType.Decimal:
                if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal number)) return number;
                throw new ArgumentException(field.Name + " needs a number.");
            case FieldType.DateTime:
                foreach (System.Globalization.CultureInfo culture in cultures)
                    if (DateTime.TryParse(text, culture, System.Globalization.DateTimeStyles.None, out DateTime when)) return when;
                throw new ArgumentException(field.Name + " needs a date and time, like 03/14/2024 09:30.");
            case FieldType.Time:
                foreach (System.Globalization.CultureInfo culture in cultures)
                    if (TimeOnly.TryParse(text, culture, System.Globalization.DateTimeStyles.None, out TimeOnly clock)) return clock;
                throw new ArgumentException(field.Name + " needs a time, like 09:30.");
            default:
                return text;
        }
    }

    /// <summary>
    /// Moves to the next document only when the save itself succeeded; a failed check or error
    /// leaves the panel on this document with the message shown.
    /// </summary>
    private void Save(bool next) { if (_preview is null && _project is { } p && _rowId is { } id && _layout is not null && SaveValues(id, _docId!) && next) StepRequested?.Invoke(this, 1); }

    /// <summary>
    /// Reads every reader, stopping at the first parse error. It then checks the layout's required
    /// fields and saves through SaveCoding, which returns how many values changed. The form counts
    /// as saved even when nothing changed, while Saved fires only on a real change. It returns true
    /// on success so Save and Show can go on.
    /// </summary>
    private bool SaveValues(long rowId, string docId)
    {
        if (_project is null || _layout is null) return false;
        Dictionary<string, object?> values;
        try { values = _readers.ToDictionary(r => r.Key, r => r.Value(), StringComparer.OrdinalIgnoreCase); }
        catch (ArgumentException ex) { SetStatus(ex.Message, true); return false; }

        // Say which of the layout's required fields are still empty, before trying.
        var missing = _project.CodingLayouts.Missing(_layout, values);
        if (missing.Count > 0)
        {
            SetStatus("Fill in " + String.Join(", ", missing.Select(m => m.Shown)) + " first.", true);
            return false;
        }

        try
        {
            // The layout's name goes along with the values; any error of the three kinds caught
            // below appears in the status line and leaves _dirty set.
            long changed = _project.CodingLayouts.SaveCoding(rowId, values, _layout.Name);
            _dirty = false;
            SetStatus(changed == 0 ? docId + ": nothing changed" : "Saved " + docId);
            if (changed > 0) Saved?.Invoke(this, rowId);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            SetStatus(e.Message, true);
            return false;
        }
    }

}
