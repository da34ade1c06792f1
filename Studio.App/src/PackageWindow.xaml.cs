using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Studio.Formats.Delivery;

namespace Studio.App;

/// <summary>
/// Sending a production somewhere. The folder goes into zips that are locked with a password, and a
/// manifest every file is checked against afterward.
///
/// The thing behind it is <see cref="DeliveryPackager"/>, which isn't XAML or a window at all. This is
/// just the form that decides what to put in it, with a page that shows it working and then a page that
/// shows what was made, where it was saved, and the password. The password is only shown that once;
/// nothing keeps it.
/// </summary>
public partial class PackageWindow : Window
{
    CancellationTokenSource? _cancel;
    string _password = "";

    /// <summary>
    /// Combo entry. Bytes is the part size limit, and 0 means one zip file.
    /// </summary>
    private sealed record Choice(string Text, long Bytes)
    {
        public override string ToString() => Text;
    }

    public PackageWindow(string? projectPath)
    {
        InitializeComponent();

        SplitCombo.ItemsSource = new[]
        {
            new Choice("No, one zip file", 0),
            new Choice("Parts of up to 2 GB", 2L * 1024 * 1024 * 1024),
            new Choice("Parts of up to 4 GB", 4L * 1024 * 1024 * 1024),
            new Choice("Parts of up to 10 GB", 10L * 1024 * 1024 * 1024),
            new Choice("Parts of up to 20 GB", 20L * 1024 * 1024 * 1024),
        };
        SplitCombo.SelectedIndex = 0;

        // The project it was opened from is the default, because that's what gets sent. Its Export folder
        // usually holds exactly one folder, which is the production in it.
        var root = string.IsNullOrEmpty(projectPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(projectPath)!;
        var export = Path.Combine(root, "Export");
        if (Directory.Exists(export))
        {
            try
            {
                var subfolders = Directory.GetDirectories(export);
                // An Export folder with exactly one subfolder and no loose files uses that
                // subfolder. Otherwise the whole Export folder is the source.
                SourceBox.Text = subfolders.Length == 1 && Directory.GetFiles(export).Length == 0 ? subfolders[0] : export;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The Export folder is there but can't be read. The folder is still what the producer asked for.
                SourceBox.Text = export;
            }
        }
        OutputBox.Text = Path.Combine(root, "Delivery");

        // F1 opens the help.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { Help_Click(this, e); e.Handled = true; }
        };
    }

    private void SourceBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The folder's name is the package's name, which is the default the producer had in mind.
        var path = SourceBox.Text.Trim();
        // The name only follows paths that exist, so typing a half-finished path doesn't overwrite
        // it.
        if (!Directory.Exists(path)) return;
        NameBox.Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
    }

    private void Password_Changed(object sender, RoutedEventArgs e)
        => OwnPasswordBox.IsEnabled = OwnPasswordRadio.IsChecked == true;

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the folder to send" };
        if (Directory.Exists(SourceBox.Text)) dlg.InitialDirectory = SourceBox.Text;
        if (dlg.ShowDialog(this) == true) SourceBox.Text = dlg.FolderName;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose a folder for the package" };
        if (Directory.Exists(OutputBox.Text)) dlg.InitialDirectory = OutputBox.Text;
        if (dlg.ShowDialog(this) == true) OutputBox.Text = dlg.FolderName;
    }

    /// <summary>
    /// Runs the packaging off the UI thread. _cancel doubles as the "a run is in progress" flag, so
    /// a second click or the Enter key (RunButton is IsDefault) while one runs does nothing. It is
    /// cleared in the finally block whatever the outcome.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_cancel is not null) return;
        ProblemText.Text = "";
        StatusText.Text = "";

        // Every problem found in a folder this big comes an hour later, one at a time, so this is checked
        // here: a folder that isn't there, and a password that can't be used.
        var source = SourceBox.Text.Trim();
        if (!Directory.Exists(source)) { ProblemText.Text = "Choose the folder to send."; return; }
        if (string.IsNullOrWhiteSpace(OutputBox.Text)) { ProblemText.Text = "Choose a folder to save the package in."; return; }

        // null means no password, which ShowFinished reports as "with no password." A generated
        // password is made here so it exists before the run and can be shown afterward.
        string? password = null;
        if (NewPasswordRadio.IsChecked == true) password = DeliveryPackager.NewPassword();
        else if (OwnPasswordRadio.IsChecked == true)
        {
            password = OwnPasswordBox.Text;
            // Only a password the producer types is held to 8 characters. Generated ones are not
            // checked.
            if (password.Length < 8) { ProblemText.Text = "Use a password of at least 8 characters."; return; }
        }

        var options = new DeliveryOptions
        {
            SourceFolder = source,
            OutputFolder = OutputBox.Text.Trim(),
            Name = NameBox.Text.Trim(),
            Password = password,
            PartBytes = ((Choice)SplitCombo.SelectedItem).Bytes,
            Check = VerifyCheck.IsChecked == true,
        };

        // StorageGuard can turn down the output folder before anything is written.
        if (!StorageGuard.Allow(this, options.OutputFolder, "The package")) return;

        // Making the same package again replaces it, which is what a producer doing it for delivery again
        // after a change expects, but a hundred gigabytes being overwritten silently isn't that.
        try
        {
            // Asks the packager which files it would write and warns if any already exist. The
            // question is asked before the run starts, not partway through.
            if (DeliveryPackager.PlannedFiles(options).Where(File.Exists).ToList() is { Count: > 0 })
            {
                if (IdDialog.Show(this, IdDialogKind.Warning, "Replace the package?",
                    $"There's already a package called {options.Name} in {options.OutputFolder}. Making it again replaces it.",
                    "Replace", null, "Cancel") != IdDialogChoice.Primary) return;
                // DeliveryOptions is rebuilt field by field rather than changed in place. Any
                // field added to it later has to be copied here too, or a replaced package
                // silently loses it.
                options = new DeliveryOptions
                {
                    SourceFolder = options.SourceFolder, OutputFolder = options.OutputFolder, Name = options.Name,
                    Password = options.Password, PartBytes = options.PartBytes, Check = options.Check, Replace = true,
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ProblemText.Text = ex.Message; return;   // A disk that went away while the options were being chosen
        }

        // Kept only until ShowFinished puts it on screen. With no password this is empty, and the
        // password box stays hidden.
        _password = password ?? "";
        _cancel = new CancellationTokenSource();
        ShowRunPage(options);

        // Progress<T> was created on the UI thread, so this callback runs there and can set
        // controls directly even though Make runs on a worker thread.
        var progress = new Progress<DeliveryProgress>(p =>
        {
            // BytesTotal is 0 until the packager knows the size. Until then the bar runs
            // indeterminate, which also keeps Maximum from being set to 0.
            RunProgress.IsIndeterminate = p.BytesTotal == 0;
            if (p.BytesTotal > 0) { RunProgress.Maximum = p.BytesTotal; RunProgress.Value = p.BytesDone; }
            var verb = p.Stage == "Checking" ? "checked" : "packed";
            RunCount.Text = $"{p.FilesDone:N0} of {p.FilesTotal:N0} files {verb} ({DeliveryPackager.Size(p.BytesDone)} of {DeliveryPackager.Size(p.BytesTotal)})";
            RunNow.Text = p.Current is null ? "" : (p.Stage == "Checking" ? "Now checking " : "Now packing ") + p.Current;
        });
        var token = _cancel.Token;

        try
        {
            var result = await Task.Run(() => DeliveryPackager.Make(options, progress, token));
            ShowFinished(options, result);
        }
        catch (OperationCanceledException) { ShowSetupPage(); StatusText.Text = "Stopped. The zips that were started were removed."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { ShowSetupPage(); ProblemText.Text = "The package wasn't made: " + ex.Message; }
        finally { _cancel = null; CancelButton.Content = "Close"; }
    }

    private void ShowRunPage(DeliveryOptions o)
    {
        // Hides everything from the setup page and any earlier result, so a second run never shows
        // an old password or report.
        SetupPage.Visibility = PasswordArea.Visibility = RunReport.Visibility = RunNotesArea.Visibility = RunButton.Visibility = BackButton.Visibility = OpenFolderButton.Visibility = Visibility.Collapsed;
        RunPage.Visibility = Visibility.Visible;
        RunTitle.Text = "Making the package…";
        RunWhat.Text = o.SourceFolder + " into " + o.OutputFolder;
        RunIcon.Text = "\uE7B8"; RunIcon.Foreground = (System.Windows.Media.Brush)FindResource("Brand");
        RunIconBox.Background = (System.Windows.Media.Brush)FindResource("PickedFill");
        RunProgress.IsIndeterminate = true;
        RunCount.Text = "Getting ready…";
        RunNow.Text = "";
        RunProgressArea.Visibility = Visibility.Visible;
        CancelButton.Content = "Stop";
    }

    private void ShowFinished(DeliveryOptions o, DeliveryResult r)
    {
        // The run only counts as bad if Problems is non-empty. Without the check, Problems stays
        // empty, so the title reads as ready.
        var bad = r.Problems.Count > 0;
        RunTitle.Text = bad ? "Package made, but the check found problems" : "Package ready to send";
        RunIcon.Text = bad ? "\uE7BA" : "\uE73E"; RunIcon.Foreground = (System.Windows.Media.Brush)FindResource(bad ? "Danger" : "Brand");
        RunIconBox.Background = bad ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 231, 232)) : (System.Windows.Media.Brush)FindResource("PickedFill");
        RunWhat.Text = "Saved in " + o.OutputFolder;
        RunProgressArea.Visibility = Visibility.Collapsed;

        // The password area appears only when there was a password. An empty _password means no
        // password was used.
        if (_password.Length > 0) { PasswordText.Text = _password; PasswordArea.Visibility = Visibility.Visible; }

        var lines = new List<string>
        {
            $"{r.Files.Count:N0} file{(r.Files.Count == 1 ? "" : "s")} ({DeliveryPackager.Size(r.Bytes)}) in "
            + (r.Parts.Count == 1 ? Path.GetFileName(r.Parts[0].Path) : $"{r.Parts.Count} zip files that each open on their own")
            + (o.Password is null ? ", with no password." : ", locked with the password."),
        };
        if (r.Parts.Count > 1) lines.AddRange(r.Parts.Select(p => $"   {Path.GetFileName(p.Path)}: {p.Files:N0} files, {DeliveryPackager.Size(p.Bytes)}"));
        lines.Add($"Every file's hash is in {Path.GetFileName(r.ManifestPath)}, and each zip's in {Path.GetFileName(r.ReceiptPath)}. Send them with the package.");
        // The "matches the original" line is added only when the check actually ran and found
        // nothing.
        if (r.Checked && !bad) lines.Add("Every file was read back from the zips and matches the original.");
        RunReport.Text = string.Join(Environment.NewLine, lines);
        RunReport.Visibility = Visibility.Visible;

        if (bad)
        {
            RunNotes.Text = string.Join(Environment.NewLine, r.Problems);
            RunNotesArea.Visibility = Visibility.Visible;
        }

        // Cleared as soon as it has been put on screen, so the field never holds it past this
        // point. Back and closing the window both check PasswordArea rather than this field for
        // the same reason.
        _password = "";   // Shown once
        BackButton.Visibility = OpenFolderButton.Visibility = Visibility.Visible;
    }

    private void ShowSetupPage()
    {
        RunPage.Visibility = Visibility.Collapsed;
        SetupPage.Visibility = Visibility.Visible;
        RunButton.Visibility = Visibility.Visible;
        BackButton.Visibility = OpenFolderButton.Visibility = Visibility.Collapsed;
        // Wipes the shown password as soon as the setup page comes back. After that it cannot be
        // shown again.
        PasswordText.Text = "";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail with a COMException while another process holds the
            // clipboard. In that case the button label is left as Copy.
            System.Windows.Clipboard.SetText(PasswordText.Text);
            CopyButton.Content = "Copied";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            StatusText.Text = "The password couldn't be copied. Select it and press Ctrl+C.";
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Only asks when a password is on screen and hasn't been copied. Whether it was copied is
        // read from the Copy button's label, so that label text must stay in step with Copy_Click.
        if (PasswordArea.Visibility == Visibility.Visible && CopyButton.Content as string != "Copied"
            && IdDialog.Show(this, IdDialogKind.Warning, "Leave without the password?",
                "The password isn't saved anywhere. Once you leave this page it can't be shown again.",
                "Leave", null, "Stay") != IdDialogChoice.Primary) return;
        // Resets the label for the next run, where "Copied" would otherwise skip the question.
        CopyButton.Content = "Copy";
        ShowSetupPage();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = OutputBox.Text.Trim();
        if (!Directory.Exists(folder)) return;
        // The folder is quoted so that a path with spaces reaches Explorer as one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { StatusText.Text = "The folder couldn't be opened."; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Stopping only requests cancellation. The page changes when Make throws, back in
        // Run_Click.
        if (_cancel is not null) { _cancel.Cancel(); RunCount.Text = "Stopping…"; }
        else Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A window can't close with the zips still being written in the producer's Delivery folder.
        if (_cancel is not null) { e.Cancel = true; _cancel.Cancel(); return; }

        // Closing while a password is waiting on this page would lose it, so the same question Back asks
        // is asked here.
        if (PasswordArea.Visibility == Visibility.Visible && RunPage.Visibility == Visibility.Visible
            && CopyButton.Content as string != "Copied"
            && IdDialog.Show(this, IdDialogKind.Warning, "Close without the password?",
                "The password isn't saved anywhere. Once this window closes it can't be shown again.",
                "Close", null, "Stay") != IdDialogChoice.Primary)
        { e.Cancel = true; return; }

        base.OnClosing(e);
    }

    private void Help_Click(object sender, RoutedEventArgs e) => IdDialog.Show(this,
        IdDialogKind.Information, "About packaging for delivery",
        "This gets an exported production ready to send to the other side.\n\n"
        + "• The folder is zipped with AES-256 encryption. The password is shown once and never saved, so send it separately from the files.\n"
        + "• The recipient opens the zips with 7-Zip or WinZip. The zip folders built into Windows can't open AES-protected files.\n"
        + "• Large productions can be split into parts. Each part is a zip that opens on its own.\n"
        + "• The manifest lists every file with its size, SHA-256 and MD5 hash, and the receipt has each zip's own hash, so anyone can confirm nothing changed on the way.\n"
        + "• Afterward every file is read back from the zips and compared with the original.\n\n"
        + "The folder being sent isn't changed.", "OK");

    /// <summary>
    /// The title-bar close follows the same path as Cancel, so it stops a running package instead
    /// of closing.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);
    /// <summary>
    /// WindowStyle is None, so the header stands in for the title bar for dragging.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
