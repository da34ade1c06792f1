using System.Windows;
using System.Windows.Controls;
using Studio.Core.Storage;
using Studio.Search;

namespace Studio.App;

/// <summary>
/// The saved searches, each with its folder and what it finds: show one, or hand its documents to export,
/// imaging or a batch update; make, change and delete them; and mark the documents one finds in a field.
/// </summary>
internal sealed class SavedSearchesWindow : Window
{
    private readonly Project _project;
    private readonly IReadOnlyList<ColumnInfo> _columns;
    private readonly ListBox _list = new() { Height = 320, DisplayMemberPath = nameof(Choice<int>.Text) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>The search picked and what to do with it, once the window has closed.</summary>
    public (SavedSearch Search, SavedSearchAction Action)? Chosen { get; private set; }

    /// <summary>True when marking documents made a new field, so the grid needs its columns again.</summary>
    public bool AddedField { get; private set; }

    public SavedSearchesWindow(Project project, IReadOnlyList<ColumnInfo> columns)
    {
        _project = project;
        _columns = columns;
        ToolUi.Setup(this, "Saved searches", 720);

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note("A saved search keeps conditions, words, or both. Show one to see its documents, or send them on to a tool."));
        stack.Children.Add(new Border { Margin = new Thickness(0, 10, 0, 0), Child = _list });
        // Double-clicking a search does the same as Show.
        _list.MouseDoubleClick += (_, _) => Choose(SavedSearchAction.Show);

        var use = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        use.Children.Add(ToolUi.Button("Show", (_, _) => Choose(SavedSearchAction.Show), primary: true));
        use.Children.Add(ToolUi.Button("Export…", (_, _) => Choose(SavedSearchAction.Export)));
        use.Children.Add(ToolUi.Button("Image…", (_, _) => Choose(SavedSearchAction.Image)));
        use.Children.Add(ToolUi.Button("Batch update…", (_, _) => Choose(SavedSearchAction.BatchUpdate), width: 110));
        use.Children.Add(ToolUi.Button("Mark in a field…", (_, _) => MarkInField(), width: 120));
        stack.Children.Add(use);

        var manage = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        manage.Children.Add(ToolUi.Button("New…", (_, _) => Edit(null)));
        // Does nothing when no search is picked.
        manage.Children.Add(ToolUi.Button("Change…", (_, _) => { if (Selected is { } s) Edit(s); }));
        manage.Children.Add(ToolUi.Button("Delete", (_, _) => Delete()));
        manage.Children.Add(ToolUi.Button("Close", (_, _) => Close()));
        stack.Children.Add(manage);
        stack.Children.Add(_status);
        Content = stack;
        Fill();
    }

    private SavedSearch? Selected => (_list.SelectedItem as Choice<SavedSearch>)?.Value;

    private void Fill(long? select = null)
    {
        // Each entry reads folder path, name and description. A search "Hot" whose FolderPath
        // gives Case then Review shows as "Case › Review › Hot  —  …"; one with an empty path has
        // no prefix. Sorting on the whole label, ignoring case, keeps a folder's searches
        // together.
        var items = _project.SavedSearches.All().Select(s =>
        {
            var folder = string.Join(" › ", _project.SavedSearches.FolderPath(s.FolderId));
            return new Choice<SavedSearch>(s, (folder.Length > 0 ? folder + " › " : "") + s.Name + "  —  " + s.Describe());
        }).OrderBy(c => c.Text, StringComparer.CurrentCultureIgnoreCase).ToList();
        _list.ItemsSource = items;
        // Keeps the given search selected when it is still listed, else the first; with none
        // given, the first.
        _list.SelectedItem = items.FirstOrDefault(c => c.Value.Id == select) ?? items.FirstOrDefault();
        // Shown only when there are no searches.
        if (items.Count == 0) _status.Text = "No saved searches yet. New makes one.";
    }

    private void Choose(SavedSearchAction action)
    {
        if (Selected is not { } search) { _status.Text = "Pick a saved search first."; return; }
        Chosen = (search, action);
        // Setting DialogResult closes the window, which must have been opened with ShowDialog.
        DialogResult = true;
    }

    private void Edit(SavedSearch? search)
    {
        var edit = new SavedSearchEditWindow(_project, _columns, search, search?.FolderId) { Owner = this };
        if (edit.ShowDialog() != true || edit.Result is not { } saved) return;
        Fill(saved.Id);
        // Fill has just selected the saved search, so that is the one Show hands back.
        if (edit.ShowAfter) Choose(SavedSearchAction.Show);
    }

    private void Delete()
    {
        if (Selected is not { } search) return;
        if (IdDialog.Show(this, IdDialogKind.Question, "Delete “" + search.Name + "”?",
                "The search goes; the documents it finds stay as they are.", "Delete", null, "Cancel") != IdDialogChoice.Primary)
            return;
        _project.SavedSearches.Delete(search.Id);
        Fill();
    }

    /// <summary>Puts a value in a field for every document the search finds, as the command line's search --save-to does.</summary>
    private void MarkInField()
    {
        if (Selected is not { } search) { _status.Text = "Pick a saved search first."; return; }
        var field = IdDialog.Ask(this, "Mark in a field", "The field to mark the documents “" + search.Name + "” finds in (made when it isn't there).", "", "Next");
        if (string.IsNullOrWhiteSpace(field)) return;
        var value = IdDialog.Ask(this, "Mark in a field", "The value to put in " + field.Trim() + " (blank: Yes).", "", "Mark");
        // Cancelling the prompt stops here; an empty answer goes on.
        if (value is null) return;
        try
        {
            // Checked before marking, since marking makes the field when it's missing.
            bool isNew = _project.Fields.Find(field.Trim()) is null;
            var rows = _project.SavedSearches.Run(search.Id);
            // A blank value is passed on as null; the prompt tells the user that means Yes.
            long changed = SearchResults.SaveToField(_project, rows, field.Trim(), value.Trim().Length > 0 ? value.Trim() : null, search.Name);
            AddedField |= isNew;
            // 1 gives "Marked 1 document"; 1234 gives "Marked 1,234 documents" in a culture that
            // groups with commas.
            _status.Text = $"Marked {changed:N0} document{(changed == 1 ? "" : "s")} in {field.Trim()}.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "The documents weren't marked", ex.Message, "OK");
        }
    }
}
