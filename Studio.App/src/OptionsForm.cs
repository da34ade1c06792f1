/*
 * Builds a WPF input panel from the option descriptions that OptionInfo.For returns for the
 * options object's type, and edits the object's properties in place through reflection. The
 * constructor adds ordinary options first, adding a heading when the group changes, then puts
 * advanced options in a collapsed expander. Row wraps each editor from Editor with a label, help
 * text and an error block that is stored in _errors by option name. Error shows or hides that
 * block, and AllValid reads every block. Field and field-list editors offer names from the field
 * list given to the constructor, filtered by the option's allowed types.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// The inputs panel for a script: one labelled control per option, with validation and help text
/// underneath. Every control writes straight back to the options object, so the form and the
/// object are always in step.
/// </summary>
public sealed class OptionsForm : StackPanel
{
    /// <summary>
    /// The object every editor reads and writes through Get and Set; the form holds the caller's
    /// instance, so edits land on it immediately.
    /// </summary>
    private readonly object _options;
    /// <summary>
    /// Workspace fields as name and type pairs; FieldNames filters and sorts this list again each
    /// time it is called.
    /// </summary>
    private readonly IReadOnlyList<(string Name, FieldType Type)> _fields;
    /// <summary>
    /// Filled by Row, keyed by option name; if two options share a name, the later row replaces the
    /// earlier entry, and Error then only reaches the later one.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _errors = new();

    /// <summary>
    /// A row in a choice list. The combo box shows its Text; its Value is what gets written back
    /// and is compared with the current value to find the row that is already chosen.
    /// </summary>
    private sealed record ChoiceItem(object? Value, string Text);

    public OptionsForm(object options, IReadOnlyList<(string Name, FieldType Type)> fields)
    {
        _options = options;
        _fields = fields;

        // Last heading shown; an option with an empty group stays under whatever heading came
        // before it.
        string? group = null;
        var all = OptionInfo.For(options.GetType());
        foreach (var option in all.Where(o => !o.Advanced))
        {
            // Headings are added only on a change, so groups must be adjacent: options in groups
            // A, B, A produce three headings.
            if (option.Group.Length > 0 && option.Group != group)
            {
                group = option.Group;
                Children.Add(new TextBlock { Text = group, Style = Res<Style>("SectionTitle"),
                    Margin = new Thickness(0, 12, 0, 6) });
            }
            Children.Add(Row(option));
        }

        // Advanced options, hidden away by default so the panel that opens shows the ones the
        // script asks for. Only offered when the script has any to hide.
        var hidden = all.Where(o => o.Advanced).ToList();
        // The expander is added only when at least one advanced option exists.
        if (hidden.Count > 0)
        {
            var rest = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            rest.Children.Add(new TextBlock
            {
                Text = "These are worked out for you. Change them only if the automatic choice is wrong.",
                Style = Res<Style>("FormHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            });
            foreach (var option in hidden)
                rest.Children.Add(Row(option));
            Children.Add(new Expander { Header = "More options", Content = rest, IsExpanded = false,
                Margin = new Thickness(0, 4, 0, 0) });
        }
        // Children is empty only when there are no options at all, since any advanced option adds
        // the expander.
        if (Children.Count == 0)
            Children.Add(new TextBlock { Text = "This script has no settings.", Style = Res<Style>("FormHint") });
    }

    /// <summary>True when every control currently holds a value the model accepted.</summary>
    public bool AllValid => _errors.Values.All(e => e.Visibility != Visibility.Visible);

    // Theme resources are looked up by name.
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>
    /// Builds one option's block: label (with " *" for required), editor, optional help, then a
    /// collapsed error line.
    /// </summary>
    private FrameworkElement Row(OptionInfo option)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // A checkbox carries its own label; a label above the box would say everything twice.
        if (option.Kind != OptionKind.YesNo)
            stack.Children.Add(new TextBlock { Text = option.Label + (option.Required ? " *" : ""), Style = Res<Style>("FormLabel") });
        stack.Children.Add(Editor(option));
        if (option.Help.Length > 0)
            stack.Children.Add(new TextBlock { Text = option.Help, Style = Res<Style>("FormHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

        // The error line starts collapsed, so AllValid is true until some editor reports a
        // problem.
        var error = new TextBlock { Foreground = Res<System.Windows.Media.Brush>("Danger"), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        _errors[option.Name] = error;
        stack.Children.Add(error);
        return stack;
    }

    private object? Get(OptionInfo o) => o.Property.GetValue(_options);

    private void Set(OptionInfo o, object? value) => o.Property.SetValue(_options, value);

    private void Error(OptionInfo o, string? text)
    {
        // Options without a registered row are ignored rather than throwing.
        if (!_errors.TryGetValue(o.Name, out var e)) return;
        e.Text = text ?? "";
        // Null or empty text hides the line, which is how editors clear an earlier error.
        e.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private FrameworkElement Editor(OptionInfo o)
    {
        switch (o.Kind)
        {
            case OptionKind.YesNo:
                // A null or non-bool value starts the box unchecked; nothing is written until the
                // user toggles it.
                var check = new CheckBox { Content = o.Label, IsChecked = Get(o) as bool? ?? false, Margin = new Thickness(0, 2, 0, 0) };
                check.Checked += (_, _) => Set(o, true);
                check.Unchecked += (_, _) => Set(o, false);
                AutomationName(check, o);
                return check;

            case OptionKind.Choice:
                var combo = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center,
                    DisplayMemberPath = nameof(ChoiceItem.Text) };
                var items = o.Choices.Select(c => new ChoiceItem(c.Value, c.Label)).ToList();
                combo.ItemsSource = items;
                // Static Equals lets a null option value match a null choice. If no choice
                // matches, nothing is selected, and the value stays as it was until the user picks
                // one.
                combo.SelectedItem = items.FirstOrDefault(i => Equals(i.Value, Get(o)));
                // Selections that are not ChoiceItem rows, such as a cleared selection, write
                // nothing.
                combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is ChoiceItem c) Set(o, c.Value); };
                AutomationName(combo, o);
                return combo;

            case OptionKind.Field:
                // Every field of the right kind in the workspace. Editable when the script may
                // create a field that does not exist yet.
                var names = FieldNames(o);
                var field = new ComboBox
                {
                    Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = names,
                    IsEditable = o.Field.MayCreate, IsTextSearchEnabled = true,
                };
                // A null or non-string value is shown as an empty name.
                var current = Get(o) as string ?? "";
                // An editable box shows the stored name even if no such field exists. A fixed list
                // selects a case-insensitive match, or nothing when the name is not offered.
                if (field.IsEditable) field.Text = current;
                else field.SelectedItem = names.FirstOrDefault(n => string.Equals(n, current, StringComparison.OrdinalIgnoreCase));
                // A cleared selection gives a null SelectedItem, so no write happens.
                field.SelectionChanged += (_, _) => { if (field.SelectedItem is string n) Set(o, n); };
                // An editable box commits on every keystroke, trimmed so a stray space does not
                // look like a new field.
                if (field.IsEditable) field.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(
                    (_, _) => Set(o, field.Text.Trim())));
                AutomationName(field, o);
                return field;

            case OptionKind.Fields:
                // The set compares names case-insensitively, so a stored "amount" ticks the box
                // labelled "Amount".
                var chosen = new HashSet<string>(OptionValues(Get(o)), StringComparer.OrdinalIgnoreCase);
                var panel = new StackPanel();
                foreach (var name in FieldNames(o))
                {
                    var tick = new CheckBox { Content = name, IsChecked = chosen.Contains(name), Margin = new Thickness(6, 3, 6, 3) };
                    // Rebuilding from FieldNames keeps the stored list in display order and drops
                    // stored names no longer offered. For example, stored [Zeta, Gone] plus a tick
                    // on Alpha writes [Alpha, Zeta].
                    tick.Checked += (_, _) => { chosen.Add(name); WriteList(o, FieldNames(o).Where(chosen.Contains)); };
                    tick.Unchecked += (_, _) => { chosen.Remove(name); WriteList(o, FieldNames(o).Where(chosen.Contains)); };
                    panel.Children.Add(tick);
                }
                // No box is named in AutomationName here, since the panel holds one checkbox per
                // field.
                if (panel.Children.Count == 0)
                    panel.Children.Add(new TextBlock { Text = "No fields of the right kind in this workspace.", Style = Res<Style>("FormHint"), Margin = new Thickness(6) });
                return new Border { BorderBrush = Res<System.Windows.Media.Brush>("Line"), BorderThickness = new Thickness(1),
                    Background = System.Windows.Media.Brushes.White, Child = new ScrollViewer { Content = panel, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };

            case OptionKind.TextList:
                var list = TextBox(string.Join(Environment.NewLine, OptionValues(Get(o))), multi: true);
                // Splitting on '\n' and trimming '\r' handles both line-ending styles; blank lines
                // are dropped, but other spacing inside a line is kept.
                list.TextChanged += (_, _) => WriteList(o, list.Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                AutomationName(list, o);
                return list;

            case OptionKind.NumberMap:
                // A null or non-dictionary value shows an empty box.
                var dictionary = Get(o) as System.Collections.IDictionary;
                var lines = dictionary != null
                    ? dictionary.Keys.Cast<object>().Select(k => $"{k} = {dictionary[k]}")
                    : Array.Empty<string>();
                var counts = TextBox(string.Join(Environment.NewLine, lines), multi: true);
                counts.TextChanged += (_, _) =>
                {
                    // A fresh dictionary is built on every keystroke, with case-insensitive keys.
                    // Lines "Tax = 1" and "tax = 2" end as one key holding 2.
                    var dict = (System.Collections.IDictionary)Activator.CreateInstance(o.Property.PropertyType, StringComparer.OrdinalIgnoreCase)!;
                    // The second generic argument is the dictionary's value type, which each count
                    // is converted to.
                    var numberType = o.Property.PropertyType.GetGenericArguments()[1];
                    string? bad = null;
                    foreach (var line in counts.Text.Split('\n'))
                    {
                        var t = line.Trim();
                        if (t.Length == 0) continue;
                        // Splitting at the last '=' lets names contain '=': "a=b = 5" stores key
                        // "a=b" with 5. A position of 0 means an empty name and is rejected.
                        int eq = t.LastIndexOf('=');
                        if (eq <= 0 || !long.TryParse(t[(eq + 1)..].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out long n))
                        {
                            // Only the last unreadable line is named in the message; readable
                            // lines are still stored.
                            bad = t;
                            continue;
                        }
                        // A count that fits in a long but not in the declared number type makes
                        // ChangeType throw here; that line is then treated as unreadable.
                        try
                        {
                            dict[t[..eq].Trim()] = Convert.ChangeType(n, numberType, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (OverflowException)
                        {
                            bad = t;
                        }
                    }
                    // The dictionary is written even when some lines failed, so the object holds
                    // the readable entries while the error is shown.
                    Set(o, dict);
                    Error(o, bad == null ? null : $"Write each line as Name = number (couldn't read “{bad}”).");
                };
                AutomationName(counts, o);
                return counts;

            case OptionKind.Folder:
            case OptionKind.File:
                var path = TextBox(Get(o) as string ?? "", multi: false);
                path.TextChanged += (_, _) => Set(o, path.Text.Trim());
                AutomationName(path, o);
                var browse = new Button { Content = "Browse…", Style = Res<Style>("SecondaryButton"), Margin = new Thickness(8, 0, 0, 0) };
                browse.Click += (_, _) =>
                {
                    // File options are expected to carry a FilePickerAttribute, which is
                    // dereferenced here without a check.
                    string? result = o.Kind == OptionKind.Folder ? PickFolder(path.Text) : PickFile(o.File!, path.Text);
                    // Setting Text fires TextChanged, which writes the trimmed path; a cancelled
                    // dialog changes nothing.
                    if (result != null) path.Text = result;
                };
                // Browse is docked right and added first, so the path box, as the last child,
                // fills the remaining width.
                var row = new DockPanel();
                DockPanel.SetDock(browse, Dock.Right);
                row.Children.Add(browse);
                row.Children.Add(path);
                return row;

            case OptionKind.Date:
            case OptionKind.DateTime:
                var picker = new DatePicker { Height = 28 };
                var date = Get(o);
                // A DateOnly is shown as midnight of that day; any other value shows no date.
                picker.SelectedDate = date is DateOnly d ? d.ToDateTime(TimeOnly.MinValue)
                                    : date is DateTime dt ? dt : null;
                picker.SelectedDateChanged += (_, _) =>
                {
                    var type = Nullable.GetUnderlyingType(o.Property.PropertyType) ?? o.Property.PropertyType;
                    // Clearing the picker writes null only to nullable properties; a non-nullable
                    // one keeps its previous date.
                    if (picker.SelectedDate is not { } value)
                    {
                        if (Nullable.GetUnderlyingType(o.Property.PropertyType) != null) Set(o, null);
                        return;
                    }
                    // DateTime options receive the picker's date, which has no time of day.
                    Set(o, type == typeof(DateOnly) ? DateOnly.FromDateTime(value) : value);
                };
                AutomationName(picker, o);
                return picker;

            case OptionKind.WholeNumber:
            case OptionKind.Decimal:
                // A null value gives an empty box.
                var box = TextBox(Convert.ToString(Get(o), System.Globalization.CultureInfo.CurrentCulture) ?? "", multi: false);
                box.Width = 160;
                box.HorizontalAlignment = HorizontalAlignment.Left;
                box.TextChanged += (_, _) =>
                {
                    var type = Nullable.GetUnderlyingType(o.Property.PropertyType) ?? o.Property.PropertyType;
                    string text = box.Text.Trim();
                    // Empty text on a non-nullable type falls through to the parse, which fails
                    // and shows the error.
                    if (text.Length == 0 && Nullable.GetUnderlyingType(o.Property.PropertyType) != null)
                    {
                        Set(o, null);
                        Error(o, null);
                        return;
                    }
                    try
                    {
                        // Parsed as a decimal in the current culture, then converted to the option's type.
                        var value = decimal.Parse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture);
                        // Conversion to an integer type rounds to the nearest even number, so
                        // "12.7" stores 13 and "12.5" stores 12. "3000000000" for an int overflows
                        // and shows the error.
                        Set(o, Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
                        Error(o, null);
                    }
                    catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
                    {
                        // The property keeps its last good value while this message is visible.
                        Error(o, o.Kind == OptionKind.WholeNumber ? "Type a whole number." : "Type a number.");
                    }
                };
                AutomationName(box, o);
                return box;

            default:
            {
                // Plain text and LongText land here; a non-string value starts the box empty, and
                // text is stored untrimmed.
                var textBox = TextBox(Get(o) as string ?? "", multi: o.Kind == OptionKind.LongText);
                textBox.TextChanged += (_, _) => Set(o, textBox.Text);
                AutomationName(textBox, o);
                return textBox;
            }
        }
    }

    /// <summary>Writes a list back in the shape the option is declared with.</summary>
    private void WriteList(OptionInfo o, IEnumerable<string> items)
    {
        // The declared type decides the shape: a string[] property gets an array, anything else
        // that can be built up (List<string>) gets a list.
        var list = items.ToList();
        var type = o.Property.PropertyType;
        // A string[] property receives a new array holding the items in order.
        if (type.IsArray)
        {
            Set(o, list.ToArray());
            return;
        }
        // A created instance that is not an IList leaves the property unchanged.
        if (Activator.CreateInstance(type) is not System.Collections.IList target)
            return;
        foreach (var item in list)
            target.Add(item);
        Set(o, target);
    }

    /// <summary>Reads a list option as strings; anything else is empty.</summary>
    private static IEnumerable<string> OptionValues(object? value) => value as IEnumerable<string> ?? [];

    /// <summary>Names of the offered fields of the option's field kinds, sorted alphabetically.</summary>
    private List<string> FieldNames(OptionInfo o) =>
        _fields.Where(f => o.Field.Types.Length == 0 || o.Field.Types.Contains(f.Type))
               .Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Multi-line boxes accept Enter, wrap and scroll; single-line ones stay one row high.
    /// </summary>
    private static TextBox TextBox(string text, bool multi) => new()
    {
        Text = text,
        Style = (Style)Application.Current.FindResource("FormBox"),
        AcceptsReturn = multi,
        TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multi ? 72 : 28,
        VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
        VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
    };

    /// <summary>
    /// Gives screen readers the option's label, since most editors sit under a separate label text
    /// block.
    /// </summary>
    private static void AutomationName(FrameworkElement e, OptionInfo o) =>
        System.Windows.Automation.AutomationProperties.SetName(e, o.Label);

    /// <summary>The OS folder dialog.</summary>
    private static string? PickFolder(string current)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        // A missing or mistyped current folder leaves the dialog at its default location.
        if (Directory.Exists(current)) dialog.InitialDirectory = current;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    private static string? PickFile(FilePickerAttribute file, string current)
    {
        // The attribute's Save flag decides between a save dialog and an open dialog; both share
        // the filter and starting path.
        Microsoft.Win32.FileDialog dialog = file.Save
            ? new Microsoft.Win32.SaveFileDialog()
            : new Microsoft.Win32.OpenFileDialog();
        dialog.Filter = file.Filter;
        if (current.Length > 0)
        {
            // The dialog opens in the current path's folder when that folder exists, with the file
            // name filled in either way.
            var dir = Path.GetDirectoryName(current);
            if (dir != null && Directory.Exists(dir)) dialog.InitialDirectory = dir;
            dialog.FileName = Path.GetFileName(current);
        }
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
