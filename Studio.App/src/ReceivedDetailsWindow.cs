/*
 * Builds a modal form that either logs a new received production or edits an existing one in
 * place, and hands the record back through Result once DialogResult is set to true. The
 * constructor fills the controls from the given item, or from a fresh item dated today. It offers
 * the producing parties already in the store as suggestions and wires up the Browse and Save
 * buttons. Save checks the party, the volume, the folder and the uniqueness of the tag before
 * copying the control values onto the same item object. The shown code only reads from the store
 * and never writes to it.
 */
using System.IO;
using Studio.App.Pages;
using Studio.Qc.Received;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WinMedia = System.Windows.Media;
using Orientation = System.Windows.Controls.Orientation;

namespace Studio.App;

/// <summary>
/// Logs a production received from another party, or changes the details
/// of one logged earlier: who produced it, when it came in, its volume
/// folder, the agreed metadata fields and its status.
/// </summary>
internal sealed class ReceivedDetailsWindow : Window
{
    readonly ReceivedProduction _item;
    readonly ReceivedProductionStore _store;
    /// <summary>
    /// This is true when no item is passed or when startsNew is set. It decides the title, the save
    /// button's text, whether the status row is shown and saved, and whether leaving the party box
    /// fills in the fields.
    /// </summary>
    readonly bool _isNew;

    readonly ComboBox _party;
    readonly TextBox _date;
    readonly TextBox _volume;
    readonly TextBox _folder;
    readonly TextBox _fields;
    readonly ComboBox _status;
    readonly TextBox _notes;
    readonly TextBlock _problem;

    /// <summary>
    /// This is set only by a successful Save, so read it only after ShowDialog returns true.
    /// </summary>
    public ReceivedProduction Result { get; private set; } = null!;

    public ReceivedDetailsWindow(ReceivedProduction? item,
        ReceivedProductionStore store, bool startsNew = false, string? note = null)
    {
        // An existing item passed with startsNew set is still handled as a new entry: the status
        // row is hidden and Save leaves its status unchanged.
        _isNew = item is null || startsNew;
        // A fresh item's date is written as two-digit month/day/year with the invariant culture,
        // so it does not depend on the machine's regional settings.
        _item = item ?? new ReceivedProduction
        { ReceivedOn = DateTime.Today.ToString("MM/dd/yyyy",
            System.Globalization.CultureInfo.InvariantCulture) };
        _store = store;

        ToolUi.Setup(this, _isNew ? "Log a received production"
            : "Details of " + _item.Tag, width: 600);

        // The suggestions are trimmed, blanks are dropped and names are de-duplicated
        // case-insensitively, so "North" and "north " become one entry spelled as first seen.
        var parties = store.All().Select(p => p.ProducedBy.Trim())
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p).ToList();

        // The box is editable so that a party not yet on the list can be typed in.
        _party = new ComboBox { IsEditable = true, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _party.ItemsSource = parties;
        _party.Text = _item.ProducedBy;

        _date = Box();
        _volume = Box();
        _folder = Box();
        _fields = new TextBox { Height = 56, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _status = new ComboBox { Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var s in ReceivedStatus.All) _status.Items.Add(s);
        // If the item's status is not one of ReceivedStatus.All, nothing ends up selected.
        _status.SelectedItem = _item.Status;
        _notes = new TextBox { Height = 56, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _problem = new TextBlock
        {
            Foreground = (WinMedia.Brush)Application.Current.FindResource("Danger"),
            TextWrapping = TextWrapping.Wrap
        };

        _date.Text = _item.ReceivedOn;
        _volume.Text = _item.Volume;
        _folder.Text = _item.Folder;
        // This joins the fields with ", ", which the split in Save reads back into the same list.
        _fields.Text = string.Join(", ", _item.AgreedFields);
        _notes.Text = _item.Notes;

        // These give each input a name that screen readers announce, since the visible labels are
        // separate TextBlocks.
        foreach (var (e, name) in new (UIElement, string)[]
        {
            (_party, "Produced by"), (_date, "Date received"), (_volume, "Volume name"),
            (_folder, "Volume folder"), (_fields, "Agreed metadata fields"),
            (_status, "Status"), (_notes, "Notes")
        }) AutomationProperties.SetName(e, name);

        // The fields agreed last time with the same party, filled in on new
        // entries, so a counterparty that sends the same fields every time
        // is not retyped each time.
        _party.LostFocus += (_, _) =>
        {
            // The box is filled only on new entries whose fields box is still blank, so anything
            // already typed or saved is never overwritten.
            if (_isNew && _fields.Text.Trim().Length == 0)
            {
                var last = store.LastAgreedFields(_party.Text);
                if (last is not null && last.Count > 0)
                    _fields.Text = string.Join(", ", last);
            }
        };

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        // A note passed by the caller replaces the default guidance text.
        panel.Children.Add(ToolUi.Note(note ?? (_isNew
            ? "Note a production the other side sent. Load brings its documents into Documents, and Check looks it over."
            : "Change the details. Renaming the volume or the party renames the mark on its documents too.")));

        panel.Children.Add(Label("Produced by", 12));
        panel.Children.Add(_party);
        panel.Children.Add(Pair("Date received", _date, "Volume name", _volume));

        panel.Children.Add(Label("Volume folder"));
        var folder = new DockPanel();
        // Browse is docked right and added before the text box, because the DockPanel's last child
        // fills the remaining width.
        var browse = ToolUi.Button("Browse…", (_, _) => Browse(), false, 8);
        DockPanel.SetDock(browse, Dock.Right);
        folder.Children.Add(browse);
        folder.Children.Add(_folder);
        panel.Children.Add(folder);

        panel.Children.Add(Label("Agreed metadata fields"));
        panel.Children.Add(_fields);
        panel.Children.Add(ToolUi.Note("The fields the parties agreed would be produced, separated by commas. Check reports any that are missing.", 4));

        // New entries keep whatever status the item already has, because the picker is not shown
        // for them.
        if (!_isNew)
        {
            panel.Children.Add(Label("Status"));
            panel.Children.Add(_status);
        }

        panel.Children.Add(Label("Notes"));
        panel.Children.Add(_notes);
        panel.Children.Add(_problem);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0) };
        var save = ToolUi.Button(_isNew ? "Log it" : "Save",
            (_, _) => Save(), primary: true);
        // Enter runs Save. The Cancel button's IsCancel makes Escape close without setting Result.
        save.IsDefault = true;
        buttons.Children.Add(save);
        var cancel = ToolUi.Button("Cancel", (_, _) => Close());
        cancel.IsCancel = true;
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        Content = panel;
    }

    static TextBox Box() => new() { Height = 28,
        VerticalContentAlignment = VerticalAlignment.Center };

    static TextBlock Label(string text, double top = 10) => new()
    { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 4) };

    /// <summary>
    /// This lays out two labelled inputs side by side in equal star-sized columns with a 14-pixel
    /// gap column between them.
    /// </summary>
    static Grid Pair(string a, UIElement left, string b, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var first = new StackPanel();
        first.Children.Add(Label(a));
        first.Children.Add(left);
        var second = new StackPanel();
        second.Children.Add(Label(b));
        second.Children.Add(right);
        Grid.SetColumn(second, 2);
        grid.Children.Add(first);
        grid.Children.Add(second);
        return grid;
    }

    /// <summary>
    /// The dialog opens at the current folder only if that path exists. Cancelling changes nothing.
    /// </summary>
    void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        { Title = "Choose the production volume folder" };
        if (_folder.Text.Trim().Length > 0 && Directory.Exists(_folder.Text.Trim()))
            dlg.InitialDirectory = _folder.Text.Trim();
        if (dlg.ShowDialog(this) != true) return;

        _folder.Text = dlg.FolderName;
        // A blank volume name is taken from the folder's last segment. For example,
        // D:\Prod\VOL003\ gives VOL003, because the trailing backslash is trimmed first; otherwise
        // GetFileName would return an empty string.
        if (_volume.Text.Trim().Length == 0)
            _volume.Text = Path.GetFileName(dlg.FolderName.TrimEnd('\\'));
    }

    /// <summary>
    /// The checks run in order, and the first one that fails shows its message in _problem and
    /// keeps the window open.
    /// </summary>
    void Save()
    {
        var party = _party.Text.Trim();
        var volume = _volume.Text.Trim();
        if (party.Length == 0) { _problem.Text = "Say who produced it."; return; }
        if (volume.Length == 0)
        { _problem.Text = "Give the volume a name, such as VOL001."; return; }

        // Folder left blank is allowed. There is nothing on disk to check
        // yet, and the name is still useful as a record that it is due.
        var folder = _folder.Text.Trim();
        if (folder.Length > 0 && !Directory.Exists(folder))
        { _problem.Text = "That volume folder can't be found."; return; }

        // The item's own Id is excluded, so saving an entry under its unchanged name does not
        // count as a clash with itself.
        var tag = ReceivedProduction.Label(volume, party);
        if (_store.All().Any(p => p.Id != _item.Id
            && string.Equals(p.Tag, tag, StringComparison.OrdinalIgnoreCase)))
        {
            _problem.Text = tag + " is already on the list. Give this volume another name.";
            return;
        }

        // The item is changed only after every check passes, so a failed Save leaves it as it was.
        _item.ProducedBy = party;
        // The date is stored as typed, after trimming; nothing here checks its format.
        _item.ReceivedOn = _date.Text.Trim();
        _item.Volume = volume;
        _item.Folder = folder;
        // This splits on commas, semicolons and newlines, trims each entry and drops empty ones.
        // TrimEntries also removes the carriage returns that typed line breaks leave behind. For
        // example, "Custodian, DocDate;" plus a new line and "Subject," gives three fields.
        _item.AgreedFields = _fields.Text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        if (!_isNew && _status.SelectedItem is string s) _item.Status = s;

        _item.Notes = _notes.Text.Trim();
        Result = _item;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
