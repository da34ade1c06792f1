/*
 * Builds a drop-down of profile actions each time the button is clicked, using the names, folder
 * and callbacks supplied in a Source. Every action that touches storage runs through Try, which
 * turns file, access and data errors into a problem dialog and reports success. Current holds the
 * active profile name: it is set after a save, or after a use that succeeded, and cleared when
 * that profile is deleted. ProjectKinds stores a project's kind as text under one metadata key and
 * turns it back into an enum and a label.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// A menu for named settings profiles: save the current settings under a name, use a saved one,
/// delete one, and share one through a file. What is being saved is the caller's business; this is
/// the menu and its dialogs, told only where the files live.
/// </summary>
public sealed class ProfileMenu
{
    private readonly Window _owner;
    private readonly Source _source;

    public ProfileMenu(Window owner, Button button, Source source)
    {
        _owner = owner;
        _source = source;
        // The menu is built on each click rather than once, so the saved names always reflect what
        // Names returns at that moment.
        button.Click += (_, _) => Open(button);
    }

    /// <summary>What the profile is called right now, the one being used or last saved.</summary>
    public string? Current { get; set; }

    private void Open(Button button)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item($"Save as a {_source.What}…", SaveNamed));
        var names = _source.Names();
        // With no saved names, the use and delete sections are left out entirely and only the file
        // actions remain.
        if (names.Count > 0)
        {
            menu.Items.Add(new Separator());
            // This disabled item only labels the indented names added below it.
            menu.Items.Add(new MenuItem { Header = $"Use a saved {_source.What}", IsEnabled = false });
            // Names are listed in the reverse of the order Names returns them, in both the use
            // list and the delete submenu.
            foreach (var name in names.Reverse())
                menu.Items.Add(Item("    " + name, () => Use(name)));
            var delete = new MenuItem { Header = $"Delete a {_source.What}" };
            foreach (var name in names.Reverse())
                delete.Items.Add(Item(name, () => Delete(name)));
            menu.Items.Add(new Separator());
            menu.Items.Add(delete);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item($"Open a profile file…", OpenFile));
        menu.Items.Add(Item("Save to a file to share…", SaveFile));
        menu.Items.Add(Item("Show the profiles folder", ShowFolder));
        menu.IsOpen = true;
    }

    private static MenuItem Item(string text, Action action)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) => action();
        return item;
    }

    private void SaveNamed()
    {
        // Names are read before the name dialog opens, so the duplicate check compares against the
        // list as it stood then.
        var names = _source.Names();
        var name = IdDialog.Ask(_owner, $"Save as a {_source.What}", "Give it a name you'll recognize, like the client or the matter.",
            Current ?? "", "Save", _ => null);
        if (name is null) return;
        // The match ignores case, so "Acme" counts as taken when "acme" exists; any choice other
        // than Replace cancels the save.
        if (names.Contains(name, StringComparer.OrdinalIgnoreCase)
            && IdDialog.Show(_owner, IdDialogKind.Question, $"Replace “{name}”?", $"There's already a {_source.What} called “{name}”. Saving replaces it.", "Replace", null, "Cancel") != IdDialogChoice.Primary) return;
        // Passing null as the path, unlike SaveFile's chosen path, leaves where to write up to the
        // Source.
        Try(() => _source.Save(name, null), "saved");
        Current = name;
    }

    private void Use(string name)
    {
        if (Try(() => _source.Use(name), "opened")) Current = name;
    }

    private void Delete(string name)
    {
        if (IdDialog.Show(_owner, IdDialogKind.Warning, $"Delete “{name}”?", $"The saved {_source.What} is removed. Settings on screen stay as they are.", "Delete", null, "Cancel") != IdDialogChoice.Primary) return;
        Try(() => _source.Delete(name), "deleted");
        // Current is cleared only when the deleted name matches it, ignoring case.
        if (string.Equals(Current, name, StringComparison.OrdinalIgnoreCase))
            Current = null;
    }

    private void OpenFile()
    {
        // For What "preset" and Extension ".prf" the filter reads "Presets (*.prf)|*.prf|All files
        // (*.*)|*.*"; a missing folder gives null, so the dialog picks its own start directory.
        var dialog = new OpenFileDialog { Title = $"Open a {_source.What}", Filter = $"{char.ToUpper(_source.What[0])}{_source.What[1..]}s (*{_source.Extension})|*{_source.Extension}|All files (*.*)|*.*", InitialDirectory = Directory.Exists(_source.Folder) ? _source.Folder : null };
        if (dialog.ShowDialog(_owner) != true) return;
        // Use receives a full path here, not a name; "C:\x\Acme.prf" makes Current "Acme".
        if (Try(() => _source.Use(dialog.FileName), "opened"))
            Current = Path.GetFileNameWithoutExtension(dialog.FileName);
    }

    private void SaveFile()
    {
        // The suggested file name is Current or, failing that, What, followed by the extension;
        // sharing leaves Current unchanged.
        var dialog = new SaveFileDialog { Title = $"Save the {_source.What} to a file", Filter = $"{char.ToUpper(_source.What[0])}{_source.What[1..]}s (*{_source.Extension})|*{_source.Extension}", FileName = (Current ?? _source.What) + _source.Extension };
        if (dialog.ShowDialog(_owner) != true) return;
        Try(() => _source.Save(Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName), "saved");
    }

    private void ShowFolder()
    {
        // The folder is created first so Explorer has something to open; the path is quoted so
        // spaces survive.
        Directory.CreateDirectory(_source.Folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_source.Folder}\"") { UseShellExecute = true });
    }

    private bool Try(Action action, string verb)
    {
        // Only the three listed exception types are caught; anything else propagates to the
        // caller.
        try { action(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A data error's own message is shown as the main text, while file and access errors
            // get general advice, with the exception message passed as the last argument.
            IdDialog.Show(_owner, IdDialogKind.Problem, $"The {_source.What} couldn't be {verb}.",
                ex is InvalidDataException
                    ? ex.Message
                    : "Check the file isn't open elsewhere and that you can write to the folder.", "OK", null, null, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Where one kind of profile lives, what its files are called, and how to list, save, use and
    /// delete them.
    /// </summary>
    public sealed record Source(string What, string Folder, string Extension, Func<IReadOnlyList<string>> Names, Action<string, string?> Save, Action<string> Use, Action<string> Delete);
}

/// <summary>
/// A project's kind, kept in the project's metadata. A project without one, or with a kind this
/// build does not know, counts as a Load file.
/// </summary>
public static class ProjectKinds
{
    private const string Key = "kind";

    public static ProjectKind Of(Project project) => Parse(project.GetMeta(Key));

    public static void Set(Project project, ProjectKind kind) => project.SetMeta(Key, kind.ToString());

    /// <summary>
    /// Null or unknown text falls back to LoadFile; Set writes the enum name, so Parse reads it
    /// back unchanged.
    /// </summary>
    public static ProjectKind Parse(string? text) =>
        Enum.TryParse<ProjectKind>(text, out var kind) ? kind : ProjectKind.LoadFile;

    public static string Label(ProjectKind kind) => kind switch
    {
        ProjectKind.TextExtraction => "Text extraction",
        ProjectKind.Transcription => "Transcription",
        ProjectKind.Translation => "Translation",
        ProjectKind.Chat => "Chat",
        ProjectKind.Workspace => "Workspace",
        _ => "Load file",
    };
}
