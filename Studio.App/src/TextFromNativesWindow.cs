/*
 * Collects options for reading text out of native files (output folder, all documents or only
 * those missing text, passwords, a sheet-names flag and a scope). It runs the TextFromNatives
 * script through ScriptRunner on a worker thread, against a Project reopened from the stored path.
 * Progress comes back through Progress<T> to the bar and counter. `_cancel` is non-null only while
 * a run is in progress, and Run_Click, Cancel_Click and OnClosing all test it to decide whether a
 * run is active. After a run, the caller reads Result and UndoRequested; the undo button only sets
 * a flag and closes the dialog with DialogResult true.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// The text-from-natives window. Reads the text of the chosen documents straight from their native files and saves it in a folder.
/// </summary>
public partial class TextFromNativesWindow : Window
{
    /// <summary>
    /// Only the path is kept, so the worker thread can open and dispose its own Project instance.
    /// </summary>
    private readonly string _projectPath;
    /// <summary>
    /// Created when a run starts and set back to null in Run_Click's finally block, so it also
    /// serves as the "run in progress" flag.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// Set only when a run finishes without an exception; Back_Click reads its first report line.
    /// </summary>
    public ScriptRunResult? Result { get; private set; }
    /// <summary>
    /// Set only by Undo_Click; this window performs no undo itself.
    /// </summary>
    public bool UndoRequested { get; private set; }

    /// <summary>What was asked for, for the running and finished pages.</summary>
    private string _runScope = "";

    public TextFromNativesWindow(Project project, IReadOnlyList<ScriptsWindow.ScopeChoice> scopes)
    {
        InitializeComponent();
        _projectPath = project.FilePath;
        ScopeCombo.ItemsSource = scopes;
        ScopeCombo.SelectedIndex = 0;
        // The default folder sits beside the project file; if GetDirectoryName returns null,
        // combining with "" leaves only the bare folder name.
        FolderBox.Text = Path.Combine(Path.GetDirectoryName(_projectPath) ?? "", "Text from natives");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for the text files" };
        // The dialog starts in the current folder only when that folder already exists.
        if (Directory.Exists(FolderBox.Text)) { dialog.InitialDirectory = FolderBox.Text; }
        if (dialog.ShowDialog(this) == true) { FolderBox.Text = dialog.FolderName; }
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a run is still going.
        if (_cancel is not null) { return; }
        if (string.IsNullOrWhiteSpace(FolderBox.Text))
        {
            ProblemText.Text = "Choose a folder to save the text files in.";
            return;
        }

        var script = new Studio.Natives.Scripts.TextFromNatives();
        // Trimmed here, and ShowRunPage, ShowFinished and OpenFolder_Click trim the box the same
        // way, so every step uses the same path.
        script.Settings.OutputFolder = FolderBox.Text.Trim();
        script.Settings.Documents = AllRadio.IsChecked == true
            ? Studio.Natives.Scripts.TextFromNatives.Which.All
            : Studio.Natives.Scripts.TextFromNatives.Which.MissingText;
        script.Settings.Passwords = PasswordsBox.Text;
        script.Settings.SheetNames = SheetNamesCheck.IsChecked == true;
        ScriptsWindow.ScopeChoice? scope = ScopeCombo.SelectedItem as ScriptsWindow.ScopeChoice;
        // With no selected scope, the text falls back to a default and a null Rows is passed on to
        // ScriptRunner.
        string scopeText = scope?.Text ?? "All documents";

        ProblemText.Text = "";
        StatusText.Text = "";
        _cancel = new CancellationTokenSource();
        // A full stop is added so ShowRunPage can append a sentence: "All documents" becomes "All
        // documents. Saved in …".
        _runScope = scopeText.EndsWith('.') ? scopeText : scopeText + ".";
        ShowRunPage();
        // Progress<T> is created on the UI thread, so this callback runs there. A Total of 0 keeps
        // the bar indeterminate; Done 1200 of Total 5000 shows "1,200 of 5,000 documents".
        var progress = new Progress<ScriptProgress>(p =>
        {
            RunProgress.IsIndeterminate = p.Total == 0;
            if (p.Total > 0)
            {
                RunProgress.Maximum = p.Total;
                RunProgress.Value = p.Done;
            }
            RunCount.Text = p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0} documents" : "Getting ready…";
        });
        // The token is copied out first because the finally block clears `_cancel` while the task
        // may still hold the token.
        var token = _cancel.Token;
        try
        {
            // Task.Run keeps the window responsive; the Project is opened and disposed entirely
            // inside the lambda.
            ScriptRunResult result = await Task.Run(() =>
            {
                using Project target = Project.Open(_projectPath);
                return ScriptRunner.Run(target, script, scope?.Rows, progress, token, name: "Text from natives");
            });
            Result = result;
            ShowFinished(result);
        }
        catch (OperationCanceledException)
        {
            ShowSetupPage();
            StatusText.Text = "Stopped. Nothing was changed.";
        }
        catch (ScriptFailedException x)
        {
            ShowSetupPage();
            ProblemText.Text = x.Message;
            StatusText.Text = "Nothing was changed.";
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            ShowSetupPage();
            ProblemText.Text = "The changes couldn't be saved: " + x.Message;
            StatusText.Text = "Nothing was changed.";
        }
        finally
        {
            // Clearing `_cancel` lets Run work again, makes Cancel close the window, and lets
            // OnClosing allow closing.
            _cancel = null;
            CancelButton.Content = "Close";
        }
    }

    /// <summary>Sets up the screen that replaces the options while the scan runs.</summary>
    private void ShowRunPage()
    {
        // Hides the options and every footer button except Cancel, which is relabelled "Stop" so
        // Cancel_Click cancels instead of closing.
        SetupPage.Visibility = Visibility.Collapsed;
        RunPage.Visibility = Visibility.Visible;
        RunTitle.Text = "Reading the natives…";
        RunWhat.Text = _runScope + " Saved in " + FolderBox.Text.Trim();
        RunIcon.Text = "\uE895";
        RunIcon.Foreground = (System.Windows.Media.Brush)FindResource("Brand");
        RunIconBox.Background = (System.Windows.Media.Brush)FindResource("PickedFill");
        RunProgress.IsIndeterminate = true;
        RunProgress.Value = 0;
        RunCount.Text = "Getting ready…";
        RunProgressArea.Visibility = Visibility.Visible;
        RunReport.Visibility = Visibility.Collapsed;
        RunNotesArea.Visibility = Visibility.Collapsed;
        RunButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        OpenFolderButton.Visibility = Visibility.Collapsed;
        UndoButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "Stop";
    }

    /// <summary>Says what happened, in figures, once the scan has finished.</summary>
    private void ShowFinished(ScriptRunResult result)
    {
        // Each message counts as one note: 1 gives "Text read, with 1 note", 3 gives "Text read,
        // with 3 notes".
        int problems = result.Messages.Count;
        RunTitle.Text = problems == 0 ? "Text read" : $"Text read, with {problems:N0} note{(problems == 1 ? "" : "s")}";
        RunIcon.Text = problems == 0 ? "\uE73E" : "\uE7BA";
        RunIcon.Foreground = (System.Windows.Media.Brush)FindResource(problems == 0 ? "Brand" : "Danger");
        RunIconBox.Background = problems == 0
            ? (System.Windows.Media.Brush)FindResource("PickedFill")
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF7, 0xE7, 0xE8));

        RunProgressArea.Visibility = Visibility.Collapsed;
        RunWhat.Text = _runScope;
        RunReport.Text = result.Report.Lines.Count > 0
            ? string.Join(Environment.NewLine, result.Report.Lines)
            : "Done.";
        RunReport.Visibility = Visibility.Visible;
        if (problems > 0)
        {
            RunNotesTitle.Text = problems == 1 ? "Check this:" : "Check these:";
            // Each note is prefixed with its DocId and a colon when the message has one.
            RunNotes.Text = string.Join(Environment.NewLine,
                result.Messages.Select(m => (m.DocId is null ? "" : m.DocId + ": ") + m.Text));
            RunNotesArea.Visibility = Visibility.Visible;
        }
        BackButton.Visibility = Visibility.Visible;
        // Undo appears only when the run produced a backup path and also reports that it changed
        // something.
        UndoButton.Visibility = result.BackupPath is not null && result.ChangedAnything ? Visibility.Visible : Visibility.Collapsed;
        // Open folder is offered only if the output folder exists when the run finishes.
        OpenFolderButton.Visibility = Directory.Exists(FolderBox.Text.Trim()) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Back to the options.</summary>
    private void ShowSetupPage()
    {
        RunPage.Visibility = Visibility.Collapsed;
        SetupPage.Visibility = Visibility.Visible;
        RunButton.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        OpenFolderButton.Visibility = Visibility.Collapsed;
        UndoButton.Visibility = Visibility.Collapsed;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        ShowSetupPage();
        // The status line shows the report's first line, or stays empty when there is no result or
        // no lines.
        StatusText.Text = Result?.Report.Lines.FirstOrDefault() ?? "";
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string folder = FolderBox.Text.Trim();
        if (!Directory.Exists(folder)) { return; }
        // The folder is wrapped in quotes so a path with spaces reaches explorer as one argument;
        // a Win32Exception from starting it only updates the status.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch (Win32Exception) { StatusText.Text = "The folder couldn't be opened."; }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        UndoRequested = true;
        // Setting DialogResult closes the dialog, so the caller sees UndoRequested together with a
        // true result.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While running, this requests cancellation and keeps the window open; the run's cancel
        // handler then returns to the setup page.
        if (_cancel is not null) { _cancel.Cancel(); RunCount.Text = "Stopping…"; return; }
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused while a run is active, but the attempt still requests cancellation;
        // closing works once the finally block clears `_cancel`.
        if (_cancel is not null) { e.Cancel = true; _cancel.Cancel(); return; }
        base.OnClosing(e);
    }

    private void Help_Click(object sender, RoutedEventArgs e) => IdDialog.Show(this, IdDialogKind.Information,
        "About text from natives",
        """
        For documents that came through processing with no text, this reads the words straight out of the native files.

        • Word, Excel and PowerPoint (old and new), PDF, XPS and plain text are read without Office.
        • Old Word and PowerPoint files, RTF, HTML and email go through the readers built into Windows.
        • Locked files are tried with your passwords. PDFs that are only pictures are flagged for OCR.
        • Files that show today's date whenever they're opened are listed in the Auto Date field, so you can deal with them before imaging.

        Filter on Native Text Status afterwards to find anything that couldn't be read.
        """);

    /// <summary>
    /// The title-bar close button follows the same stop-or-close rule as Cancel.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); } }

}
