/*
 * Builds an ordered list of script steps, where each step has its own settings and an optional
 * note, and lets the person reorder, edit, annotate, remove, save and load them as a pack file.
 * Every edit changes _steps and then calls Refresh, which rebuilds the grid rows and the Run
 * button's state. Running turns the current list into a ScriptPack, opens the project again from
 * its file path on a background task and passes the pack to ScriptRunner.RunPack. Progress comes
 * back through a Progress reporter. While a run is going, _cancel is set, so Cancel and closing
 * the window ask the run to stop instead of closing.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// One script pack: the steps to run, in order, and the scope they run over. A `.begpack`.
/// </summary>
public partial class PackWindow : Window
{
    /// <summary>
    /// Used for the step picker and for the field list given to the settings dialog. The run itself
    /// works on its own Project, opened from _projectPath.
    /// </summary>
    private readonly Project _project;
    private readonly string _projectPath;
    private readonly IReadOnlyList<ScriptsWindow.ScopeChoice> _scopes;
    private readonly ScriptLibrary _library;
    /// <summary>
    /// Each step keeps its library entry, a Script instance that holds its settings, and the
    /// person's note. The order of the list is the run order and sets the step numbers shown.
    /// </summary>
    private readonly List<(ScriptEntry Entry, Script Script, string Note)> _steps = new();
    /// <summary>
    /// Not null only while a run is going. Cancel_Click and OnClosing check it to choose between
    /// stopping the run and closing the window.
    /// </summary>
    private CancellationTokenSource? _cancel;

    public PackWindow(Project project,
                      IReadOnlyList<ScriptsWindow.ScopeChoice> scopes,
                      string? openPath = null,
                      IEnumerable<ScriptEntry>? start = null)
    {
        InitializeComponent();
        _project = project;
        _projectPath = project.FilePath;
        _scopes = scopes;
        _library = ScriptLibrary.Load();

        ScopeCombo.ItemsSource = scopes;
        ScopeCombo.SelectedIndex = 0;
        NameBox.Text = "New pack";

        // OpenPack clears _steps before the start entries are added, so any start entries come
        // after the opened steps.
        if (openPath is not null)
            OpenPack(openPath);                       // sets the steps and the name
        foreach (var entry in start ?? Array.Empty<ScriptEntry>())
        {
            var script = entry.Create();
            // Each new script gets its remembered settings before it joins the list.
            ScriptSettingsMemory.Restore(entry, script);
            _steps.Add((entry, script, ""));
        }
        Refresh();
    }

    /// <summary>What the pack did, one result per step that ran, when it ran.</summary>
    public IReadOnlyList<ScriptRunResult>? Results { get; private set; }

    // ----- The steps ------------------------------------------------------------

    private void Refresh(int select = -1)
    {
        // Rows are rebuilt from scratch with 1-based positions, so the numbers follow any move or
        // removal.
        StepList.ItemsSource = _steps.Select((s, i) => new Row(
            i + 1, s.Entry.Name, Summarise(s.Script), s.Note)).ToList();
        // An index out of range selects nothing. For example, removing the only step passes Count
        // - 1 = -1.
        if (select >= 0 && select < _steps.Count)
            StepList.SelectedIndex = select;
        RunButton.IsEnabled = _steps.Count > 0;
    }

    /// <summary>
    /// What the step is set to, short enough to fit the row: the choices the person
    /// made, so a pack is reviewable without opening each step.
    /// </summary>
    private static string Summarise(Script script)
    {
        var options = script.GetOptions();
        if (options is null)
            return "No settings";
        var parts = new List<string>();
        foreach (var info in OptionInfo.For(options.GetType()))
        {
            var value = info.Property.GetValue(options);
            // A false boolean gives empty text, and empty text is dropped below, so only options
            // that are set appear. An enum shows the label of the matching choice, or its own name
            // when that label is null.
            var text = value switch
            {
                string s => s,
                bool b => b ? "yes" : "",
                IEnumerable<string> e => string.Join(", ", e),
                Enum enm => info.Choices.FirstOrDefault(c => Equals(c.Value, enm)).Label ?? enm.ToString(),
                _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "",
            };
            if (text.Length > 0)
                parts.Add(info.Label + ": " + text);
        }
        // "No settings" means the script has no options object. "Default settings" means it has
        // options but every one rendered empty. For example, a "Field" option set to "Name" plus a
        // false bool gives "Field: Name".
        return parts.Count == 0 ? "Default settings" : string.Join(" · ", parts);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ScriptsWindow(_project, _scopes, _library, pickOnly: true) { Owner = this };
        // Cancelling the picker, or closing it without a pick, adds nothing.
        if (picker.ShowDialog() != true || picker.Picked is not { } pick)
            return;
        _steps.Add((pick.Entry, pick.Script, ""));
        Refresh(_steps.Count - 1);
    }

    private void Edit_Click(object sender, RoutedEventArgs? e)
    {
        int index = StepList.SelectedIndex;
        if (index < 0)
            return;
        var (entry, script, note) = _steps[index];
        var options = script.GetOptions();
        if (options is null)
        {
            StatusText.Text = entry.Name + " has no settings.";
            return;
        }
        // Edit a copy, so Cancel keeps the step as it was.
        var copy = entry.Create();
        OptionsJson.Read(OptionsJson.Write(options), copy.GetOptions());
        if (SettingsDialog.Show(this, entry.Name, copy.GetOptions(),
                _project.Fields.All.Select(f => (f.Name, f.Type)).ToList()))
        {
            _steps[index] = (entry, copy, note);
            Refresh(index);
        }
    }

    private void Note_Click(object sender, RoutedEventArgs e)
    {
        int index = StepList.SelectedIndex;
        if (index < 0)
            return;
        var (entry, script, note) = _steps[index];
        var text = IdDialog.Ask(this, "Note for this step",
            $"Say why “{entry.Name}” is in the pack. The note is saved with the pack.",
            note, "Save", multiLine: true);
        // A null answer means the dialog was cancelled. An empty answer after trimming clears the
        // note.
        if (text is null)
            return;
        _steps[index] = (entry, script, text.Trim());
        Refresh(index);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int by)
    {
        // A move past either end does nothing. For example, with three steps and the last one
        // selected, Down gives j = 3 and returns.
        int i = StepList.SelectedIndex, j = i + by;
        if (i < 0 || j < 0 || j >= _steps.Count) return;
        (_steps[i], _steps[j]) = (_steps[j], _steps[i]);
        Refresh(j);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        int i = StepList.SelectedIndex;
        if (i < 0) return;
        _steps.RemoveAt(i);
        Refresh(Math.Min(i, _steps.Count - 1));
    }

    /// <summary>
    /// Only the steps and the name are reset. The chosen scope and any earlier Results stay.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        _steps.Clear();
        NameBox.Text = "New pack";
        Refresh();
    }

    // ----- The pack itself ------------------------------------------------------

    private ScriptPack BuildPack()
    {
        // A blank or whitespace name becomes "Pack". Each step's note is set on the step object
        // that Add returns.
        var pack = new ScriptPack { Name = NameBox.Text.Trim() is { Length: > 0 } n ? n : "Pack" };
        foreach (var (entry, script, note) in _steps)
            pack.Add(entry, script).Note = note;
        return pack;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the pack",
            FileName = BuildPack().Name + ".begpack",
            Filter = "Script pack (*.begpack)|*.begpack;*.idpack",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            BuildPack().Save(dialog.FileName);
            StatusText.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProblemText.Text = "The pack couldn't be saved: " + ex.Message;
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a pack",
            Filter = "Script pack (*.begpack)|*.begpack;*.idpack",
        };
        if (dialog.ShowDialog(this) == true)
            OpenPack(dialog.FileName);
    }

    private void OpenPack(string path)
    {
        ProblemText.Text = "";
        try
        {
            // Load and Resolve both run before _steps is cleared, so a file that fails to load or
            // resolve leaves the current steps as they were.
            var pack = ScriptPack.Load(path);
            var resolved = pack.Resolve(_library);
            _steps.Clear();
            // Each resolved step is matched by index with pack.Steps[i] to get its note. This
            // depends on Resolve returning one item per stored step, in the same order.
            _steps.AddRange(resolved.Select((s, i) => (s.Entry, s.Script, pack.Steps[i].Note ?? "")));
            NameBox.Text = pack.Name;
            Refresh(0);
            // For example, a file with one step reports "1 step", and a file with three reports "3
            // steps".
            StatusText.Text = $"Opened {Path.GetFileName(path)}: {resolved.Count} step{(resolved.Count == 1 ? "" : "s")}.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ScriptFailedException
                                       or UnauthorizedAccessException)
        {
            ProblemText.Text = ex.Message;
        }
    }

    // ----- Run ------------------------------------------------------------------

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_steps.Count == 0)
            return;
        ProblemText.Text = "";

        var pack = BuildPack();
        // No selection gives a null scope, which is passed to RunPack as it is.
        var scope = (ScopeCombo.SelectedItem as ScriptsWindow.ScopeChoice)?.Rows;
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;

        Progress.Visibility = Visibility.Visible;
        RunButton.IsEnabled = false;
        CancelButton.Content = "Stop";
        var reporter = new Progress<(int Step, int Of, string What, ScriptProgress Progress)>(p =>
        {
            // A total of 0 means the size is unknown, so the bar goes indeterminate and keeps its
            // last value.
            Progress.IsIndeterminate = p.Progress.Total == 0;
            if (p.Progress.Total > 0)
            {
                Progress.Maximum = p.Progress.Total;
                Progress.Value = p.Progress.Done;
            }
            StatusText.Text = $"Step {p.Step} of {p.Of}: {p.What}";
        });
        try
        {
            // The whole pack runs on one work item, against its own open project.
            Results = await Task.Run(() =>
            {
                // The project opened for the run is disposed when the task's lambda returns or
                // throws.
                using var project = Project.Open(_projectPath);
                return ScriptRunner.RunPack(project, pack, _library, scope, reporter, token);
            });
            // The changed list is only used to decide whether to add the Undo hint.
            var changed = Results.Where(r => r.ChangedAnything).ToList();
            IdDialog.Show(this, IdDialogKind.Information,
                pack.Name + " finished",
                string.Join(Environment.NewLine,
                    Results.Select((r, i) => $"{i + 1}. {r.ScriptName}: {r.Describe()}"))
                + (changed.Count > 0
                    ? Environment.NewLine + Environment.NewLine
                      + "Undo on the Home tab puts the whole pack back."
                    : ""));
            // _cancel is cleared before DialogResult is set, because setting it closes the window
            // and OnClosing would otherwise block that close.
            _cancel = null;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // The cancellation token is checked inside RunPack, so the steps finished before the
            // stop keep their changes.
            StatusText.Text = "Stopped. Steps that had finished are kept; Undo puts them back.";
        }
        catch (ScriptFailedException ex)
        {
            ProblemText.Text = ex.Message;
            StatusText.Text = "Steps before this one are kept; Undo puts them back.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or SqliteException)
        {
            ProblemText.Text = "The pack stopped: " + ex.Message;
        }
        finally
        {
            // This runs for every outcome, so the window always returns from the running state.
            Progress.Visibility = Visibility.Collapsed;
            RunButton.IsEnabled = _steps.Count > 0;
            CancelButton.Content = "Close";
            _cancel = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_cancel is not null)
        {
            _cancel.Cancel();
            StatusText.Text = "Stopping after the current step…";
        }
        else
        {
            // Results is set only after a run completes, so closing returns true only if this
            // window finished a run.
            DialogResult = Results is not null;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_cancel is not null)
        {
            // Closing during a run is refused and turned into a stop request. The person has to
            // close again once the run has ended.
            e.Cancel = true;
            _cancel.Cancel();
        }
        base.OnClosing(e);
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dragging the header moves the window, as long as the left button is still down.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private sealed record Row(int Number, string Name, string Summary, string Note)
    {
        /// <summary>
        /// The note line collapses for steps with an empty note.
        /// </summary>
        public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
