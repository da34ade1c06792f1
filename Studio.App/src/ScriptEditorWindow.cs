using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// Writes and changes a user script (a .cs file): checks it with <see cref="ScriptCompiler"/>, saves it, adds it
/// to the script library (<see cref="ScriptLibrary.Install"/>) and runs it through the scripts window, whose
/// run the main window then takes up like any other.
/// </summary>
internal sealed class ScriptEditorWindow : Window
{
    private readonly Project _project;
    private readonly IReadOnlyList<ScriptsWindow.ScopeChoice> _scopes;
    private readonly Action<ScriptsWindow> _afterRun;
    private readonly TextBox _source = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Height = 440,
    };
    private readonly ListBox _problems = new() { Height = 90, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ListBox _members = new() { Height = 110, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed, DisplayMemberPath = nameof(ScriptApiReference.Member.Signature) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private string? _path;

    public ScriptEditorWindow(Project project, IReadOnlyList<ScriptsWindow.ScopeChoice> scopes, Action<ScriptsWindow> afterRun, string? path)
    {
        _project = project;
        _scopes = scopes;
        _afterRun = afterRun;
        _path = path;
        ToolUi.Setup(this, "Script editor", 860);
        ResizeMode = ResizeMode.CanResize;
        try
        {
            // A new script, or a path whose file is gone, starts from the template.
            _source.Text = path is not null && File.Exists(path) ? File.ReadAllText(path) : ScriptCompiler.Template("My Script");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that can't be read still opens, with the template and the reason in the
            // status line.
            _source.Text = ScriptCompiler.Template("My Script");
            _status.Text = "The script couldn't be read: " + ex.Message;
        }
        ShowTitle();
        _problems.MouseDoubleClick += (_, _) => GoToProblem();
        // Every edit looks again for a dot before the caret.
        _source.TextChanged += (_, _) => OfferMembers();
        _members.MouseDoubleClick += (_, _) => InsertMember();
        // Marked handled, so Enter goes no further than the list.
        _members.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { InsertMember(); e.Handled = true; } };

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(ToolUi.Note("A script is a public class with a [Script(\"Name\")] attribute. Check finds mistakes; Run adds the script to your library and opens it to run on the documents."));
        stack.Children.Add(_source);
        stack.Children.Add(_members);
        stack.Children.Add(_problems);
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var close = ToolUi.Button("Close", (_, _) => Close());
        var run = ToolUi.Button("Run…", (_, _) => Run(), primary: true);
        var save = ToolUi.Button("Save", (_, _) => Save(false));
        var saveAs = ToolUi.Button("Save as…", (_, _) => Save(true));
        var check = ToolUi.Button("Check", (_, _) => Check());
        var reference = ToolUi.Button("Reference", (_, _) => ShowReference());
        // Docked right in this order, Close sits at the far right and Reference leftmost. The
        // status, added last, fills what's left.
        foreach (var b in new[] { close, run, saveAs, save, check, reference })
        {
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
        }
        row.Children.Add(_status);
        stack.Children.Add(row);
        Content = stack;
    }

    /// <summary>The object model a script works with, its members and what each does, beside the editor.</summary>
    private void ShowReference() => new Window
    {
        Title = "Script reference",
        Owner = this,
        Width = 720,
        Height = 640,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ShowInTaskbar = false,
        Content = new TextBox
        {
            Text = ScriptApiReference.Text(),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12),
        },
    }.Show();

    /// <summary>After a dot on an object the script model knows (doc., context., report. …), lists its members.</summary>
    private void OfferMembers()
    {
        var at = _source.CaretIndex;
        // Only a dot right before the caret counts, and the text before the dot decides the type;
        // anything else hides the list.
        var type = at > 0 && _source.Text[at - 1] == '.' ? ScriptApiReference.TypeFor(_source.Text[..(at - 1)]) : null;
        _members.ItemsSource = type is null ? null : ScriptApiReference.Members(type);
        _members.Visibility = type is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Puts the picked member's name in at the caret.</summary>
    private void InsertMember()
    {
        if (_members.SelectedItem is not ScriptApiReference.Member member) return;
        var at = _source.CaretIndex;
        // Replacing Text moves the caret, so it is put back after the name: at 120 with "Name", it
        // ends at 124.
        _source.Text = _source.Text.Insert(at, member.Name);
        _source.CaretIndex = at + member.Name.Length;
        _members.Visibility = Visibility.Collapsed;
        _source.Focus();
    }

    private void ShowTitle() => Title = "Script editor" + (_path is null ? "" : " — " + Path.GetFileName(_path));

    /// <summary>Compiles the text as it stands and lists what's wrong; true when it compiles with a script in it.</summary>
    private bool Check()
    {
        var result = ScriptCompiler.Compile(_source.Text, _path ?? "Script");
        _problems.ItemsSource = result.Errors;
        _status.Text = result.Succeeded
            ? $"No problems. {result.Scripts.Count:N0} script{(result.Scripts.Count == 1 ? "" : "s")} in the file."
            : $"{result.Errors.Count(e => !e.IsWarning):N0} problems. Double-click one to go to its line.";
        return result.Succeeded;
    }

    private void GoToProblem()
    {
        if (_problems.SelectedItem is not ScriptCompileError error) return;
        var at = Math.Max(0, Math.Min(_source.LineCount - 1, error.Line - 1));
        _source.Focus();
        _source.CaretIndex = _source.GetCharacterIndexFromLineIndex(at) + Math.Max(0, error.Column - 1);
        _source.ScrollToLine(at);
    }

    /// <summary>Writes the text to its file, asking where for a new script or a Save as; false when nothing was written.</summary>
    private bool Save(bool askWhere)
    {
        var path = _path;
        if (askWhere || path is null)
        {
            // Made first so the dialog can open in it.
            Directory.CreateDirectory(ScriptLibrary.DefaultFolder);
            var dialog = new SaveFileDialog
            {
                Title = "Save the script",
                Filter = "C# scripts (*.cs)|*.cs",
                DefaultExt = ".cs",
                InitialDirectory = path is null ? ScriptLibrary.DefaultFolder : Path.GetDirectoryName(path),
                FileName = path is null ? "My Script.cs" : Path.GetFileName(path),
            };
            // Cancelling the dialog writes nothing and keeps the old path.
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            File.WriteAllText(path, _source.Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "The script couldn't be saved.", ex.Message);
            return false;
        }
        // The path changes only once the write has worked, so a failed Save as keeps the old one.
        _path = path;
        ShowTitle();
        _status.Text = "Saved " + path + ".";
        return true;
    }

    /// <summary>Saves, adds the script to the library and opens it in the scripts window to run.</summary>
    private void Run()
    {
        // A script that doesn't compile is never saved or installed. Save asks where only when the
        // script has no path yet.
        if (!Check() || !Save(false)) return;
        string installed;
        try
        {
            // Save has just set _path, so it is not null.
            installed = ScriptLibrary.Install(_path!, forEveryone: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "The script couldn't be added to the library.", ex.Message);
            return;
        }
        // Loaded after the install, so the new script is in it. It's found by full path, ignoring
        // case; with no match, the window opens with nothing preselected.
        var library = ScriptLibrary.Load();
        var entry = library.Scripts.FirstOrDefault(s => s.FilePath is { } f
            && string.Equals(Path.GetFullPath(f), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase));
        var window = new ScriptsWindow(_project, _scopes, library, false, entry?.Id) { Owner = this };
        window.ShowDialog();
        // Runs once the scripts window has closed, whatever happened in it.
        _afterRun(window);
    }
}
