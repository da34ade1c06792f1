using System.Windows;
using System.Windows.Controls;
using Studio.App.Pages;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// The privilege log's right-hand panel: the picked row's fields, edited in place and saved back to the log
/// (marked as written by hand, so a refill keeps the wording). Shows a line instead when none or several are picked.
/// </summary>
internal sealed class EntryEditor : ScrollViewer
{
    private readonly Project _project;
    private readonly Action _saved;
    private readonly StackPanel _body = new() { Margin = new Thickness(12) };
    private readonly TextBlock _title = Ui.Text("", bold: true, size: 15);
    private readonly ComboBox _status = new() { ItemsSource = Enum.GetValues<EntryStatus>().Select(s => PrivilegeText.Name(s)).ToList() };
    private readonly ComboBox _privilege = new() { ItemsSource = Enum.GetValues<PrivilegeKind>().Select(k => PrivilegeText.Name(k)).ToList() };
    private readonly TextBox _other = new();
    private readonly TextBox _description = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
    private readonly TextBox _topic = new();
    private readonly TextBox _category = new();
    private readonly TextBox _note = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 50 };
    private readonly TextBlock _empty = Ui.Text("", muted: true);
    private readonly StackPanel _fields = new();
    private LogEntry? _entry;

    public EntryEditor(Project project, Action saved)
    {
        _project = project;
        _saved = saved;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _fields.Children.Add(_title);
        _fields.Children.Add(Ui.Pairs(
        [
            ("Status", _status),
            ("Privilege", _privilege),
            ("Other privilege", _other),
            ("Description", _description),
            ("Topic", _topic),
            ("Category", _category),
            ("Note", _note),
        ], labelWidth: 110));
        var save = Ui.Primary("Save", Save, "Save this row's fields to the log.");
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 10, 0, 0);
        _fields.Children.Add(save);
        _body.Children.Add(_empty);
        _body.Children.Add(_fields);
        Content = _body;
        Show(null, 0);
    }

    /// <summary>Shows <paramref name="entry"/>'s fields, or says why there's nothing to edit
    /// (<paramref name="picked"/> rows are picked: none, or several).</summary>
    public void Show(LogEntry? entry, int picked)
    {
        _entry = entry;
        _fields.Visibility = entry is null ? Visibility.Collapsed : Visibility.Visible;
        _empty.Visibility = entry is null ? Visibility.Visible : Visibility.Collapsed;
        if (entry is null)
        {
            _empty.Text = picked == 0 ? "Pick a row to see and edit its fields." : $"{picked:N0} rows are picked. Pick one to edit it.";
            return;
        }
        _title.Text = (entry.ControlNumber.Length > 0 ? entry.ControlNumber : entry.FirstDocId) + (entry.Subject.Length > 0 ? " · " + entry.Subject : "");
        _status.SelectedIndex = Array.IndexOf(Enum.GetValues<EntryStatus>(), entry.Status);
        _privilege.SelectedIndex = Array.IndexOf(Enum.GetValues<PrivilegeKind>(), entry.Privilege);
        _other.Text = entry.OtherPrivilege;
        _description.Text = entry.Description;
        _topic.Text = entry.Topic;
        _category.Text = entry.Category;
        _note.Text = entry.Note;
    }

    private void Save()
    {
        if (_entry is not { } entry) return;
        var changed = entry with
        {
            Status = Enum.GetValues<EntryStatus>()[Math.Max(0, _status.SelectedIndex)],
            Privilege = Enum.GetValues<PrivilegeKind>()[Math.Max(0, _privilege.SelectedIndex)],
            OtherPrivilege = _other.Text.Trim(),
            Description = _description.Text.Trim(),
            Topic = _topic.Text.Trim(),
            Category = _category.Text.Trim(),
            Note = _note.Text.Trim(),
        };
        if (changed == entry) return;
        try
        {
            _project.PrivilegeLog.Save([changed with { Edited = changed.Description != entry.Description || entry.Edited }], "Edit",
                "Edited " + (entry.ControlNumber.Length > 0 ? entry.ControlNumber : entry.FirstDocId));
        }
        catch (Exception ex) when (ex is ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The row couldn't be saved.", ex.Message);
            return;
        }
        _saved();
    }
}
