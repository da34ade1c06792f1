using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using FieldTemplate = Studio.Core.Workspaces.FieldTemplate;


namespace Studio.App;

/// <summary>
/// The project's fields, and which of them the grid shows.
///
/// The panel lists the declared fields, the built-in columns the application carries
/// for itself (the Bates numbers, the family parent, the native and the text) and the
/// columns worked out from the documents. Rename, change type, choices, export format,
/// order and lock apply to the declared fields only; the others only have a checkbox.
///
/// Which ones show is stored in the project's meta, by name.
/// </summary>
public partial class FieldsPanel : System.Windows.Controls.UserControl
{
    // Columns that were turned off, stored in the project's meta.
    const string HiddenKey = "grid_hidden";

    // Columns that are off until asked for and have been turned on.
    const string ShownKey = "grid_shown";

    Project? _project;
    HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
    HashSet<string> _shown = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, bool> _inUse = new(StringComparer.OrdinalIgnoreCase);
    List<FieldItem> _items = new();

    public FieldsPanel()
    {
        InitializeComponent();
    }

    /// <summary>What changed, so that the grid and things reading the fields can be refreshed.</summary>
    public event System.EventHandler? FieldsChanged;

    /// <summary>What hiding changed, which affects the grid and nothing else.</summary>
    public event System.EventHandler? VisibilityChanged;

    /// <summary>The user wants this panel put away.</summary>
    public event System.EventHandler? CloseRequested;

    /// <summary>The built-in fields, for anything that asks <see cref="Shows"/> about their names.</summary>
    public static readonly string[] BuiltIns =
    [
        "BegBates", "EndBates", "Pages", "ParentDocID", "Native", "Text",
    ];

    /// <summary>
    /// Shows the project's fields. What was hidden and shown is read again when the
    /// project is a different one.
    /// </summary>
    public void Load(Project project, bool keepHidden = true)
    {
        // The sets are re-read only for a different project object. Passing the same project again
        // keeps the in-memory choices, including any that Save couldn't write.
        if (!ReferenceEquals(project, _project))
        {
            _hidden = Read(project, HiddenKey);
            _shown = Read(project, ShownKey);
        }
        _project = project;
        Refresh();
    }

    /// <summary>Whether a field is currently on. The grid asks this when it is built and after something changes.</summary>
    public bool Shows(string name, bool builtIn)
    {
        // The order of the checks matters. Declared fields are on unless hidden. Columns worked
        // out from the documents are checked before the built-in list, so they stay off until
        // shown even if a name matches. Any other non-declared name is on.
        if (!builtIn)
        {
            return !_hidden.Contains(name);
        }
        // Columns worked out from the documents are off until turned on.
        if (SystemColumns.Find(name) is not null)
        {
            return _shown.Contains(name);
        }
        // A column that is none of the application's own.
        if (!BuiltIns.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }
        // An explicit tick wins over both the in-use test and the hidden set. That is why Hide and
        // the untick path also remove the name from the shown set.
        if (_shown.Contains(name))
        {
            return true;
        }
        // A built-in with no entry in the in-use map counts as empty, so it stays off until
        // UpdateBuiltIns has run or the user ticks it.
        return _inUse.GetValueOrDefault(name) && !_hidden.Contains(name);
    }

    /// <summary>
    /// Works out which built-ins hold anything.
    /// </summary>
    public void UpdateBuiltIns()
    {
        // With no project the map is emptied, so every built-in reads as empty and only a tick can
        // show it.
        if (_project is null) { _inUse.Clear(); return; }
        var (bates, parent, native, text) = _project.Grid.BuiltInsInUse();
        // All three Bates columns share one flag: if any document has Bates numbers, BegBates,
        // EndBates and Pages all count as in use.
        _inUse = new(StringComparer.OrdinalIgnoreCase)
        {
            ["BegBates"] = bates, ["EndBates"] = bates, ["Pages"] = bates,
            ["ParentDocID"] = parent, ["Native"] = native, ["Text"] = text,
        };
    }

    /// <summary>
    /// Rebuilds the list, selecting <paramref name="select"/> or what was selected before.
    /// </summary>
    public void Refresh(string? select = null)
    {
        // The previous selection is read before ItemsSource is replaced, because the rebuild
        // clears it.
        select ??= (List.SelectedItem as FieldItem)?.Name;

        if (_project is null)
        {
            List.ItemsSource = null;
            SummaryText.Text = "";
            return;
        }
        // The in-use flags must be fresh before the Shows calls below, since built-ins depend on
        // them.
        UpdateBuiltIns();
        IReadOnlyDictionary<string, long> filled = _project.Grid.FilledCounts();
        long total = _project.Documents.Count;
        // Declared fields go first in _items, in the project's order. UpdateButtons and Move rely
        // on a field's index in _items being its position among the declared fields.
        _items = [.. _project.Fields.All.Select(f => new FieldItem(f, null, filled.GetValueOrDefault(f.Name), total, Shows(f.Name, false)))];
        // For built-ins, Filled is a flag rather than a count: -1 when some document has a value,
        // 0 when none does.
        _items.AddRange(BuiltIns.Select(b => new FieldItem(null, b, _inUse.GetValueOrDefault(b) ? -1 : 0, total, Shows(b, true))));
        // And the columns worked out from the documents, unless a declared field has
        // the same name, so none is listed twice.
        _items.AddRange(SystemColumns.All
            .Where(s => _project.Fields.Find(s.Name) is null)
            .Select(s => new FieldItem(null, s.Name, -1, total, Shows(s.Name, true))));

        ListCollectionView view = new(_items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FieldItem.Group)));
        List.ItemsSource = view;
        // If no item matches, the selection ends up null and the field buttons turn off.
        List.SelectedItem = _items.FirstOrDefault(i => i.Name.Equals(select, System.StringComparison.OrdinalIgnoreCase));

        int declared = _items.Count(i => i.Field is not null);
        int empty = _items.Count(i => i.Field is not null && i.Filled == 0);
        // The summary counts only declared fields; hidden built-ins and worked-out columns are not
        // included.
        int count = _items.Count(i => i.Field is not null && !i.Visible);
        SummaryText.Text =
            $"{FilterText.Count(declared, "field")}"
            + (empty > 0 ? $", {empty:N0} with nothing in them" : "")
            + (count > 0 ? $". {count:N0} hidden from the grid." : ".")
            + " Built-in columns show when the documents have something in them; tick one to always show it.";
        UpdateButtons();
    }

    FieldItem? Selected => List.SelectedItem as FieldItem;

    void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    void UpdateButtons()
    {
        bool real = Selected?.Field is not null;
        int declared = _items.Count(i => i.Field is not null);
        // Because declared fields come first, declared - 1 is the last field that can move. For
        // example, with 5 fields, Down is off at index 4.
        int position = Selected?.Field is null ? -1 : _items.IndexOf(Selected);
        RenameButton.IsEnabled = DeleteButton.IsEnabled = LockButton.IsEnabled =
            TypeButton.IsEnabled = real;
        ChoicesButton.IsEnabled = Selected?.Field?.Type.IsChoice() == true;
        MaskButton.IsEnabled = Selected?.Field?.Type is FieldType.Date or FieldType.DateTime or FieldType.Boolean;
        UpButton.IsEnabled = real && position > 0;
        DownButton.IsEnabled = real && position < declared - 1;
    }

    /// <summary>
    /// The two-way binding has already flipped item.Visible when Click fires, so Visible holds the
    /// new state the user asked for.
    /// </summary>
    void Visible_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FieldItem item })
        {
            return;
        }
        // A declared field is on unless its name is in the hidden set. A built-in is
        // also recorded as shown, since some of them are off until asked for.
        if (item.Field is not null)
        {
            // A declared field needs only the hidden set, since Shows never looks at the shown set
            // for it.
            _ = item.Visible ? _hidden.Remove(item.Name) : _hidden.Add(item.Name);
        }
        else if (item.Visible)
        {
            _ = _hidden.Remove(item.Name);
            _ = _shown.Add(item.Name);
        }
        else
        {
            // Unticking a built-in also adds it to the hidden set. Otherwise an in-use built-in
            // would still show through the in-use test.
            _ = _shown.Remove(item.Name);
            _ = _hidden.Add(item.Name);
        }
        Save();
        Refresh(item.Name);
        VisibilityChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Hides a column, asked for from outside the panel.</summary>
    public void Hide(string name)
    {
        // The name is removed from the shown set as well, because a shown entry would override the
        // hidden one for built-ins.
        _ = _shown.Remove(name);
        _ = _hidden.Add(name);
        Save();
        Refresh();
        VisibilityChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Shows only the named columns and hides the rest.</summary>
    public void ShowOnly(IReadOnlyCollection<string> names)
    {
        // Only names already listed in _items are considered, so a name the panel doesn't list is
        // ignored.
        HashSet<string> keep = new(names, StringComparer.OrdinalIgnoreCase);
        _hidden.Clear();
        _shown.Clear();
        foreach (FieldItem item in _items)
        {
            if (keep.Contains(item.Name))
            {
                // A kept declared field needs no entry, because being absent from the hidden set
                // already means it shows. Built-ins and worked-out columns need a shown entry to
                // be on.
                if (item.Field is null)
                {
                    _ = _shown.Add(item.Name);
                }
            }
            else
            {
                _ = _hidden.Add(item.Name);
            }
        }
        Save();
        Refresh();
        VisibilityChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Puts every hidden column back on.</summary>
    public void ShowEvery() => ShowAll_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Hides every showing column with nothing in it, and says how many more are hidden.
    /// </summary>
    public int HideEmpty()
    {
        // The return value is the growth of the hidden set. A name that was already hidden adds
        // nothing, so it isn't counted twice.
        int before = _hidden.Count;
        HideEmpty_Click(this, new RoutedEventArgs());
        return _hidden.Count - before;
    }

    void HideEmpty_Click(object sender, RoutedEventArgs e)
    {
        // Worked-out columns carry Filled = -1, so this never hides them. A built-in is caught
        // only when no document has it.
        List<string> empty = _items.Where(i => i.Filled == 0 && i.Visible).Select(i => i.Name).ToList();
        if (empty.Count == 0)
        {
            // The summary is overwritten here without a Refresh, so the normal summary comes back
            // on the next rebuild.
            SummaryText.Text = "Every field showing has something in it, so nothing was hidden.";
            return;
        }
        foreach (string name in empty)
        {
            _ = _shown.Remove(name);
            _ = _hidden.Add(name);
        }
        Save();
        Refresh();
        SummaryText.Text = $"Hid {FilterText.Count(empty.Count, "empty field")}. Tick one to bring it back, or use Show every field.";
        VisibilityChanged?.Invoke(this, System.EventArgs.Empty);
    }

    void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        // Only the hidden set is cleared. Built-ins with nothing in them stay off unless they are
        // in the shown set.
        if (_hidden.Count == 0)
        {
            return;
        }
        _hidden.Clear();
        Save();
        Refresh();
        VisibilityChanged?.Invoke(this, System.EventArgs.Empty);
    }

    void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) { return; }
        FieldDialog dialog = new(_project, null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) { return; }
        // The new field is added unlocked, and the list selects it after Change refreshes.
        Change(() => _project.Fields.Add(dialog.FieldName, dialog.FieldType, false), dialog.FieldName);
    }

    void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected is not { Field: { } field } item) { return; }
        FieldDialog dialog = new(project, field) { Owner = Window.GetWindow(this) };
        // If the name is unchanged, nothing is done, so an identical rename doesn't fire
        // FieldsChanged.
        if (dialog.ShowDialog() != true || dialog.FieldName == item.Name) { return; }
        // Hiding is remembered by name, so it follows the new one.
        if (_hidden.Remove(item.Name))
        {
            _ = _hidden.Add(dialog.FieldName);
            Save();
        }
        Change(() => project.Fields.Rename(item.Name, dialog.FieldName), dialog.FieldName);
    }

    void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected?.Field is not null) { Rename_Click(sender, e); }
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected is not { Field: { } field } item) { return; }
        if (IdDialog.Show(
                Window.GetWindow(this),
                IdDialogKind.Warning,
                "Delete the field “" + item.Name + "”?",
                item.Filled == 0
                    ? "No document has a value in it. To keep it but not see it, untick it instead."
                    : "Its values in " + FilterText.Count(item.Filled, "document") + " will be deleted too. This can't be undone. To keep it but not see it, untick it instead.",
                "Delete",
                null,
                "Cancel",
                null) != 0)
        {
            return;
        }
        // The name is dropped from the hidden set so that a later field with the same name starts
        // out visible.
        if (_hidden.Remove(item.Name))
        {
            Save();
        }
        Change(() => project.Fields.Remove(item.Name), select: null);
    }

    void ChangeType_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected?.Field is not { } field) { return; }
        if (field.Locked)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information,
                field.Name + " is locked", "Unlock it first to change its type.", "OK");
            return;
        }
        ChangeTypeWindow window = new(project, field) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        // The grid is refreshed and listeners are told only when the window reports a change;
        // cancelling leaves everything as it was.
        if (!window.Changed) { return; }
        Refresh(field.Name);
        FieldsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    void Choices_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected?.Field is not { } field)
        {
            return;
        }
        if (!field.Type.IsChoice())
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information,
                field.Name + " isn't a choice field", "Choices are for single- and multiple-choice fields. Change its type to one of those first.", "OK");
            return;
        }
        ChoicesWindow window = new(project, field) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        if (!window.Changed)
        {
            return;
        }
        Refresh(field.Name);
        FieldsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Only date and yes/no fields have an export format.
    /// </summary>
    void Mask_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected?.Field is not { } field) { return; }
        // These are the same three types for which UpdateButtons enables the button. The check is
        // repeated here in case the call comes from somewhere else.
        if (field.Type is not (FieldType.Date or FieldType.DateTime or FieldType.Boolean))
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, "Only for dates and yes/no fields", "An export format can be set for date, date-and-time and yes/no fields.", "OK");
            return;
        }
        new ExportMaskWindow(project, field) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    void Lock_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project || Selected is not { Field: { } field } item) { return; }
        Change(() => project.Fields.SetLocked(item.Name, !field.Locked), item.Name);
    }

    void Up_Click(object sender, RoutedEventArgs e) => Move(-1);

    void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    void Move(int by)
    {
        if (_project is not { } project || Selected is not { Field: not null } item) { return; }
        // This target is an index into _items, which equals the position among the declared fields
        // because they are listed first.
        int index = _items.IndexOf(item) + by;
        Change(() => project.Fields.Move(item.Name, index), item.Name);
    }

    /// <summary>
    /// Only the listed store errors become a message, and then no refresh or event happens. Any
    /// other exception propagates to the caller.
    /// </summary>
    void Change(System.Action action, string? select)
    {
        try
        {
            action();
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "That change couldn't be made.", ex.Message, "OK");
            return;
        }
        Refresh(select);
        FieldsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    static HashSet<string> Read(Project project, string key)
    {
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        // The stored value is a newline-separated list of names. Empty lines are skipped, so an
        // empty or missing value gives an empty set.
        string? text = project?.GetMeta(key);
        if (!string.IsNullOrEmpty(text))
        {
            foreach (string name in text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
            {
                _ = set.Add(name);
            }
        }
        return set;
    }

    void Save()
    {
        if (_project is null)
        {
            return;
        }
        try
        {
            // Both keys are written on every save, so the stored hidden and shown sets always come
            // from the same moment.
            _project.SetMeta(HiddenKey, string.Join('\n', _hidden));
            _project.SetMeta(ShownKey, string.Join('\n', _shown));
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // Only remembering the choice fails; the panel still works.
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, System.EventArgs.Empty);

    void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(Window.GetWindow(this), HelpTopics.Fields);

    void Templates_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not { } project)
        {
            return;
        }
        // A fresh menu is built on each click, so the enabled states reflect the current field
        // count and whether a default exists.
        ContextMenu menu = new() { PlacementTarget = (System.Windows.UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        AddItem("Save these fields as a template…", SaveTemplate, enabled: project.Fields.Count > 0, tip: "Saves every field's name, type, choices, export format and lock to a file.");
        AddItem("Add fields from a template…", AddFromTemplate, tip: "Adds the template's fields this workspace doesn't have yet.");
        menu.Items.Add(new Separator());
        AddItem("Use these fields for every new workspace", MakeDefault, enabled: project.Fields.Count > 0, tip: "New workspaces start with these fields.");
        AddItem("Stop adding fields to new workspaces", ClearDefault, enabled: FieldTemplate.HasDefault);
        menu.IsOpen = true;

        MenuItem AddItem(string text, System.Action click, bool enabled = true, string? tip = null)
        {
            MenuItem item = new() { Header = text, IsEnabled = enabled, ToolTip = tip };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
            return item;
        }
    }

    void SaveTemplate()
    {
        SaveFileDialog dialog = new()
        {
            Title = "Save the fields as a template",
            Filter = "Field templates (*.begfields)|*.begfields;*.idfields",
            FileName = "Fields.begfields",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        try
        {
            FieldTemplate template = FieldTemplate.From(_project!);
            template.Save(dialog.FileName);
            SummaryText.Text = $"Saved {template.Fields.Count} fields as a template.";
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The template wasn't saved", "The file couldn't be written.", "OK", details: ex.Message);
        }
    }

    void AddFromTemplate()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Add fields from a template",
            Filter = "Field templates (*.begfields)|*.begfields;*.idfields",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        try
        {
            FieldTemplate template = FieldTemplate.Load(dialog.FileName);
            int added = 0;
            // The lambda assigns the captured count. If Change reports a failure, the count stays
            // 0.
            Change(() => added = template.ApplyTo(_project!), select: null);
            SummaryText.Text = added == 0
                ? "This workspace already has every field in the template."
                : $"Added {added} fields from the template.";
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The template couldn't be used", "That file isn't a field template, or it couldn't be opened.", "OK", details: ex.Message);
        }
    }

    /// <summary>New workspaces start with whatever this project's fields are.</summary>
    void MakeDefault()
    {
        try
        {
            // The folder for the default file may not exist yet, so it is created before saving.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FieldTemplate.DefaultFile)!);
            FieldTemplate.From(_project!).Save(FieldTemplate.DefaultFile);
            SummaryText.Text = "New workspaces will start with these fields.";
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "That didn't work", "The default couldn't be saved.", "OK", details: ex.Message);
        }
    }

    void ClearDefault()
    {
        try
        {
            // File.Delete doesn't throw for a missing file, so clearing a default that doesn't
            // exist is quiet. Only an I/O failure is swallowed here.
            System.IO.File.Delete(FieldTemplate.DefaultFile);
        }
        catch (System.IO.IOException)
        {
        }
        SummaryText.Text = "New workspaces will start with no fields.";
    }

    /// <summary>One declared field, or a built-in the grid always carries.</summary>
    sealed class FieldItem(Field? field, string? builtIn, long filled, long total, bool visible)
    {
        string _builtIn = builtIn;
        /// <summary>The project's document count, for the share.</summary>
        long _total = total;
        public string Name => Field?.Name ?? _builtIn;

        /// <summary>The declared fields and the built-ins never group together: the built-ins are not fields.</summary>
        public string Group => Field is null ? (SystemColumns.Find(Name) is null ? "Built-in columns" : "Worked out from the documents") : "Fields";

        /// <summary>What it holds: a declared field's type, or what a built-in means.</summary>
        public string TypeText => Field?.Type.DisplayName() ?? BuiltInText(_builtIn);

        /// <summary>
        /// Worked-out columns take their meaning from SystemColumns first. Every other built-in
        /// name, including "Text", ends in this switch, and any unknown name falls through to the
        /// last case.
        /// </summary>
        static string BuiltInText(string name) => SystemColumns.Find(name)?.Meaning ?? (name switch
        {
            "BegBates" => "First page number",
            "EndBates" => "Last page number",
            "Pages" => "Number of pages",
            "ParentDocID" => "Family parent",
            "Native" => "Native file path",
            _ => "Text file path",
        });
        public Field? Field { get; } = field;

        /// <summary>Documents with something in this field; for a built-in, -1 when some have it and 0 when none do.</summary>
        public long Filled { get; } = filled;

        public bool Visible { get; set; } = visible;

        /// <summary>How many documents have a value: empty, all, or the count.</summary>
        public string FilledText => Field is not null
            ? (_total == 0 ? "" : Filled == 0 ? "empty" : Filled == _total ? "all" : $"{Filled:N0}")
            : Filled != 0 ? "" : "empty";

        /// <summary>
        /// For non-declared items Filled is only the in-use flag, so the tip gives no count.
        /// </summary>
        public string FilledTip => Field is not null
            ? $"{Filled:N0} of {_total:N0} documents have a value"
            : Filled != 0 ? "Some documents have this" : "No document has this yet";

        /// <summary>Shows the lock when the field is locked.</summary>
        public Visibility LockVisibility => Field?.Locked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
