/*
 * Builds the preferences page as a column of cards, each wired directly to a property of the
 * shared AppSettings.Current object, and writes the settings file as soon as the user changes a
 * control. The constructor raises _loading while it builds every card, so Save does nothing until
 * construction is over. After that, checkbox clicks, combo selections, folder pickers and text
 * boxes losing focus each set their property and then call Save. Small builders (Check, Pick,
 * Words, FolderRow, Note) make the repeated rows, and each takes a setter delegate, so a row never
 * knows which setting it edits. The firm branding card saves through FirmBranding on a short
 * debounce timer instead of through Save, and several controls are disabled or relabelled when
 * storage, update or error-report policy is managed on the computer.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Studio.Core;
using Studio.Core.Reporting;
using Studio.Core.Workspaces;
using Studio.Scripting;

namespace Studio.App;

/// <summary>Preferences. Loading a value fires nothing; changing one saves straight away.</summary>
internal sealed class OptionsPage : FilePage
{
    /// <summary>
    /// The PDF picture resolutions offered, in order. Index 2 (300) is the fallback when the stored
    /// value is not in this list, so reordering the array changes that fallback.
    /// </summary>
    private static readonly int[] Dpis = [150, 200, 300, 400, 600];

    /// <summary>
    /// True only while the constructor is building controls. Save and the combo handlers check it,
    /// so setting initial selections never writes the settings file back.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Every card reads from and writes to the same settings object s. _loading is raised before
    /// the first card and cleared only after the last one, so all initial values are set without
    /// triggering a save.
    /// </summary>
    public OptionsPage() : base("Options")
    {
        var s = AppSettings.Current;
        _loading = true;

        AddFirmCard();

        // Where workspaces live.
        {
            // The description depends on StorageLocations.Locked, but the editor is added either
            // way. Any locking inside the editor is left to StorageLocationsEditor itself.
            var card = Card(
                "Storage locations",
                StorageLocations.Locked
                    ? "Your IT team manages the storage locations on this computer. Every workspace, with all of its files, is kept inside one of them."
                    : "The folders your firm approves for workspaces. Every workspace, with all of its files, is kept inside one of them. New workspaces go in the default one unless you pick another.");
            card.Children.Add(new StorageLocationsEditor());
        }

        // General
        {
            var card = Card("General", null);
            card.Children.Add(Check("Open the Event Log after a task with problems or warnings",
                s.OpenEventLogAfterProblems, v => s.OpenEventLogAfterProblems = v));
            card.Children.Add(Check(
                "Sort by DocID when a workspace opens (instead of the order documents were brought in)",
                s.SortByDocIdOnOpen, v => s.SortByDocIdOnOpen = v));
        }

        // Images
        {
            var card = Card("Images", null);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = "Picture quality for PDF pages",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            // A hand-built combo rather than Pick, because the DPI labels carry hints and the
            // fallback is 300 rather than the first item.
            var dpi = new ComboBox { Width = 200, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var d in Dpis)
            {
                dpi.Items.Add(new ComboBoxItem
                {
                    Content = d switch { 150 => "150 (smaller files)", 300 => "300 (standard)", 600 => "600 (sharpest)", _ => d.ToString() },
                    Tag = d
                });
            }
            // IndexOf returns -1 for an unknown value, which Math.Max lifts to 0. The next line
            // then replaces that with index 2. For example, a stored 250 shows as "300 (standard)"
            // without changing the stored value until the user picks one.
            dpi.SelectedIndex = Math.Max(0, Array.IndexOf(Dpis, s.PdfPictureDpi));
            if (Array.IndexOf(Dpis, s.PdfPictureDpi) < 0) dpi.SelectedIndex = 2;
            // The handler is attached after the initial selection, and it also checks _loading, so
            // loading the page never overwrites PdfPictureDpi.
            dpi.SelectionChanged += (_, _) =>
            {
                // The selected item's Tag holds the DPI as an int, set in the loop above, so the
                // cast matches what was stored.
                if (!_loading) { s.PdfPictureDpi = (int)((ComboBoxItem)dpi.SelectedItem).Tag; Save(); }
            };
            row.Children.Add(dpi);
            card.Children.Add(row);
            card.Children.Add(new TextBlock
            {
                Text = "Used when PDF pages are shown, turned into images, or have text read from them.",
                Foreground = Muted,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        // Scripts
        {
            var card = Card(
                "Scripts",
                "A shared folder lets everyone on the team use the same scripts. Scripts saved there show in the Script Library for everyone who picks the same folder.");
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var browse = new Button
            {
                Content = "Browse…",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            var clear = new Button
            {
                Content = "Clear",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // DockPanel docks children in the order they are added. Clear is added first, so it
            // sits at the far right, Browse sits to its left, and the undocked text box fills the
            // remaining width.
            DockPanel.SetDock(clear, Dock.Right);
            DockPanel.SetDock(browse, Dock.Right);
            // Read-only, so the folder can only come from the dialog or be emptied with Clear. An
            // empty string means no shared folder.
            var folder = new TextBox { Text = s.SharedScriptsFolder, IsReadOnly = true, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            browse.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog { Title = "Shared scripts folder" };
                // A cancelled or closed dialog returns false or null, and the setting is left
                // untouched.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                // The chained assignment updates the displayed text and the setting with the same
                // value before saving.
                folder.Text = s.SharedScriptsFolder = dialog.FolderName;
                Save();
            };
            clear.Click += (_, _) => { folder.Text = s.SharedScriptsFolder = ""; Save(); };
            row.Children.Add(clear);
            row.Children.Add(browse);
            row.Children.Add(folder);
            card.Children.Add(row);
            card.Children.Add(new TextBlock
            {
                Text = $"Scripts added for everyone on this computer are kept in {ScriptLibrary.ComputerFolder}.",
                Foreground = Muted,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Updates. Where newer versions come from, and whether to offer the early ones.
        {
            // The policy is read once when the page is built. The lock flags, the feed text and
            // the early-versions state below all come from this single snapshot.
            var policy = UpdatePolicy.Load();
            var card = Card(
                "Updates",
                policy.FeedLocked
                    ? "Your IT team manages where updates come from on this computer."
                    : "Where newer versions come from: a web address, or a network folder your team keeps update.json in. Leave it blank to get them from valvarex.com.");

            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var check = new Button
            {
                Content = "Check now",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            var browse = new Button
            {
                Content = "Browse…",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(check, Dock.Right);
            DockPanel.SetDock(browse, Dock.Right);
            // Unlike the folder boxes, this one is editable, because the feed may be typed as a
            // web address.
            var feed = new TextBox { Text = s.UpdateFeed, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            // Compares the trimmed text with the stored feed, so tabbing through or adding only
            // spaces does not write the file.
            feed.LostFocus += (_, _) =>
            {
                if (feed.Text.Trim() != s.UpdateFeed) { s.UpdateFeed = feed.Text.Trim(); Save(); }
            };
            browse.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog { Title = "Folder that holds update.json" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                feed.Text = s.UpdateFeed = dialog.FolderName;
                Save();
            };
            // Saves any text still being edited first, because clicking the button may not have
            // moved focus out of the box. The check itself runs through the main window, and only
            // when that window is a MainWindow.
            check.Click += async (_, _) =>
            {
                // When the feed is locked the box shows the policy's feed or a message, so that
                // text must not be stored as the user's feed.
                if (!policy.FeedLocked) { s.UpdateFeed = feed.Text.Trim(); Save(); }
                if (Application.Current.MainWindow is MainWindow main) await main.CheckForUpdateAsync(quiet: true);
            };
            row.Children.Add(check);
            row.Children.Add(browse);
            row.Children.Add(feed);
            card.Children.Add(row);

            if (policy.FeedLocked)
            {
                // FeedFor receives the user's stored feed and may return null. Null means updates
                // are off, and the box then shows that sentence instead of a feed.
                feed.Text = policy.FeedFor(s.UpdateFeed) ?? "Update checks are turned off";
                feed.IsEnabled = browse.IsEnabled = false;
                // CheckForUpdates is compared with false rather than negated, so an unset policy
                // value leaves the button enabled.
                check.IsEnabled = policy.CheckForUpdates != false;
            }
            // The shown value comes from policy.EarlyFor, so it may differ from the stored
            // EarlyVersions. Clicking still writes the user's own choice to s.EarlyVersions.
            card.Children.Add(Check(
                "Get early versions (new features sooner, with more rough edges)",
                policy.EarlyFor(s.EarlyVersions), v => s.EarlyVersions = v));
            // Children[^1] is the checkbox just added. It is disabled when the policy forbids
            // early versions or turns update checks off.
            if (policy.AllowEarlyVersions == false || policy.CheckForUpdates == false)
                card.Children[^1].IsEnabled = false;
        }

        // Performance
        {
            var card = Card("Performance", null);
            // Example for the automatic label: with 8 cores, 8/4 is 2 and 8 - 2 gives "6 of 8".
            // With 2 cores, 2/4 is 0, raised to 1, giving "1 of 2". With 1 core, 1 - 1 is 0,
            // raised to 1, giving "1 of 1".
            var cores = Environment.ProcessorCount;
            // Value 0 stands for the automatic choice, followed by 1 through the core count. A
            // stored MaxThreads above the current core count matches no item, and Pick then shows
            // the first item, the automatic choice.
            card.Children.Add(Pick(
                "Processor threads a task may use",
                width: 220,
                choices: [
                    (0, $"Let the app decide ({Math.Max(1, cores - Math.Max(1, cores / 4))} of {cores})"),
                    ..Enumerable.Range(1, cores).Select(n => (n, n.ToString()))],
                current: s.MaxThreads,
                set: v => s.MaxThreads = v));
            card.Children.Add(Note(
                "Fewer threads leave more of the computer free for other work while processing, transcribing, translating or reading files. Processing also runs at low priority and never uses more than this share of the processors."));

            // A helper folder: a network share other computers can poll for work (the
            // `valvarex-cli helper` command). Files on the share are then opened by whichever
            // machine is free, each within its own limits, while numbering, duplicates and
            // saving all stay on this computer.
            var helperRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var browse = new Button
            {
                Content = "Browse…",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            var clear = new Button
            {
                Content = "Clear",
                Style = (Style)Application.Current.FindResource("SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(clear, Dock.Right);
            DockPanel.SetDock(browse, Dock.Right);
            var helperFolder = new TextBox
            {
                Text = s.HelperFolder,
                IsReadOnly = true,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Gives screen readers a name for the box, because the visible label added below is a
            // separate TextBlock that is not linked to it.
            AutomationProperties.SetName(helperFolder, "Processing helper folder");
            browse.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog { Title = "Processing helper folder" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                helperFolder.Text = s.HelperFolder = dialog.FolderName;
                Save();
            };
            clear.Click += (_, _) => { helperFolder.Text = s.HelperFolder = ""; Save(); };
            helperRow.Children.Add(clear);
            helperRow.Children.Add(browse);
            helperRow.Children.Add(helperFolder);
            card.Children.Add(new TextBlock
            {
                Text = "Processing helper folder",
                Margin = new Thickness(0, 14, 0, 0)
            });
            card.Children.Add(helperRow);
            card.Children.Add(Note(
                "Other computers can help with processing jobs: pick a shared folder (\\\\server\\share\\valvarex-helpers) and run \"valvarex-cli helper\" with the same folder on each one. Files on a network share are then opened by whichever computer is free, each within its own limits. Numbering, duplicates and saving stay on this computer, so the results are the same."));

            // The threshold choices are fixed. A stored value outside them displays as the first
            // item, "1 letter or number".
            card.Children.Add(Pick(
                "A text file counts as having text when it has at least",
                width: 220,
                choices: new[] { 1, 10, 25, 50, 100, 250 }.Select(n => (n, n == 1 ? "1 letter or number" : $"{n} letters or numbers")),
                current: s.HasTextMinimum,
                set: v => s.HasTextMinimum = v));
            card.Children.Add(Note(
                "Used by Text from Natives when it only fills documents with no text yet. Raise it to redo near-empty text files."));
        }

        // Grid and lists
        {
            var card = Card("Grid and lists", null);
            card.Children.Add(Check("List fields A to Z in pickers (instead of in workspace order)",
                s.SortFieldLists, v => s.SortFieldLists = v));
            // The label shows n-1 zeros followed by 1. For example, n = 4 gives "4 (0001)" and n =
            // 1 gives "1 (1)".
            card.Children.Add(Pick("Digits in export folder numbers", 220,
                Enumerable.Range(1, 8).Select(n => (n, $"{n} ({new string('0', n - 1)}1)")),
                current: s.FolderDigits, set: v => s.FolderDigits = v));
        }

        // Import columns
        {
            var card = Card(
                "Column names on import",
                "Columns with these names are taken as the file paths when a load file is brought in, on top of the usual names. Separate names with commas.");
            // Words removes blanks and case-insensitive duplicates before calling the setter. For
            // example, "Path, path ,,Native" is stored as Path and Native.
            card.Children.Add(Words("Native file path columns", s.ExtraNativeNames, v => s.ExtraNativeNames = v));
            card.Children.Add(Words("Text file path columns", s.ExtraTextNames, v => s.ExtraTextNames = v));
        }

        // Logs and working files
        {
            var card = Card("Logs and working files", null);
            card.Children.Add(Check("Keep a detailed log of every task (a file for each day, for support)",
                s.DetailedLog, v => s.DetailedLog = v));
            // FolderRow stores an empty string for Clear. The label text describes what a blank
            // folder means.
            card.Children.Add(FolderRow("Log folder (blank: next to the error log)", s.LogFolder, v => s.LogFolder = v));
            card.Children.Add(FolderRow("Working files folder (blank: Windows' own temporary folder)", s.TempFolder, v => s.TempFolder = v));
        }

        // Support: the address Help's contact-support link and the send-feedback window use.
        // Blank, and both copy the details to put in an email instead.
        {
            var card = Card("Support", "Contact support and Send feedback (on the Help page) write an email to this address. Leave it blank to copy the details instead.");
            // Words is reused for a single value. Only the first comma-separated entry is kept,
            // and an empty box stores an empty string.
            card.Children.Add(Words("Support email address", new[] { s.SupportEmail },
                v => s.SupportEmail = v.FirstOrDefault() ?? ""));
        }

        // Error reports. The person can turn them off, and the reports waiting to be sent are
        // behind the link below.
        {
            var card = Card(
                "Error reports",
                ErrorReporting.BlockedByPolicy
                    ? "Your IT team has turned error reports off on this computer."
                    : "When something goes wrong, Valvarex gets the kind of error and where in the program it happened, so it can be fixed. Document text, file and folder names, workspace names, document numbers and your Windows user name are taken out first. Reports go only to Valvarex, never to anyone else.");
            // The box shows ErrorReporting.Automatic, which may reflect more than the user's own
            // setting. Clicking it writes SendErrorReports through Check.
            card.Children.Add(Check("Send error reports to Valvarex",
                ErrorReporting.Automatic, v => s.SendErrorReports = v));
            // When blocked by policy the checkbox is disabled. Otherwise a second Click handler is
            // added on top of the one Check attached, so ErrorReporting is told about the change.
            if (ErrorReporting.BlockedByPolicy)
                card.Children[^1].IsEnabled = false;
            else
                ((CheckBox)card.Children[^1]).Click += (_, _) => ErrorReporting.SettingChanged();
            card.Children.Add(Link(
                "See the reports waiting to be sent",
                () =>
                {
                    // CreateDirectory does nothing if the folder exists. It makes sure there is a
                    // folder to open before any report has been written.
                    Directory.CreateDirectory(ErrorReporting.Folder);
                    OpenInExplorer(ErrorReporting.Folder);
                }));
        }

        // Where things are kept
        {
            var card = Card("Where things are kept", null);
            card.Children.Add(Link("Open the folder with the app's settings",
                () => OpenInExplorer(Path.GetDirectoryName(AppSettings.FilePath))));
            card.Children.Add(Link("Open the folder with the error log",
                () =>
                {
                    // The error log path is expected to have a parent folder, hence the
                    // null-forgiving operator. The folder is created before opening for the same
                    // reason as the reports folder.
                    var folder = Path.GetDirectoryName(ErrorLog.FilePath)!;
                    Directory.CreateDirectory(folder);
                    OpenInExplorer(folder);
                }));
        }

        // From here on, every handler's call to Save actually writes the settings file.
        _loading = false;
    }

    /// <summary>
    /// Builds the branding card. Its edits bypass AppSettings and are saved through FirmBranding by
    /// a debounce timer: each Changed event restarts a 600 ms countdown, and the tick saves once
    /// the edits pause. Leaving the page, exporting and importing each force any pending save
    /// first, so no edit is lost or exported stale.
    /// </summary>
    private void AddFirmCard()
    {
        var card = Card(
            "Your firm",
            "Your firm's name, logo and contact details go at the top of the reports you save (QC, processing, search terms, production checks, scripts, pivots and tallies). CSV files stay plain data. A workspace can use its own instead, in its settings.");

        // Autosaves: changing a field writes the saved copy a moment later, and leaving the
        // page saves straight away.
        var editor = new BrandingEditor { Value = FirmBranding.Load(), Margin = new Thickness(0, 4, 0, 0) };
        card.Children.Add(editor);

        // Status line shared by saving and exporting. It shows the outcome of whichever of them
        // ran last.
        var saved = new TextBlock { Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) };
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };

        // Stops the timer before writing, so a forced save from Unloaded or Export is not followed
        // by a second one from a pending tick. Only IO and access errors are caught. Any other
        // exception from FirmBranding.Save passes up to the caller.
        void SaveFirm()
        {
            timer.Stop();
            try
            {
                FirmBranding.Save(editor.Value);
                saved.Text = "Saved. New reports use these details.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem,
                    "Your firm's details weren't saved",
                    "The settings folder couldn't be written. Check that it isn't read-only.", "OK", null, null, e.Message);
            }
        }

        timer.Tick += (_, _) => SaveFirm();
        // Stop followed by Start resets the countdown. For example, edits at 0, 300 and 500 ms
        // lead to one save at about 1100 ms.
        editor.Changed += (_, _) =>
        {
            timer.Stop();
            timer.Start();
        };
        Unloaded += (_, _) =>
        {
            // IsEnabled is true only while a save is pending. Leaving the page during a pause in
            // typing would otherwise lose the last edits.
            if (timer.IsEnabled) SaveFirm();
        };

        var actions = new WrapPanel();
        actions.Children.Add(Action("Export to a file…", () =>
        {
            // Flushes pending edits first, so the saved branding matches what is about to be
            // exported.
            if (timer.IsEnabled) SaveFirm();
            // The suggested file name drops characters that are not allowed in file names. For
            // example, a firm named "Smith/Jones" becomes "SmithJones branding.begbrand", and
            // "Firm branding.begbrand" is used when there is no firm.
            var dialog = new SaveFileDialog
            {
                Title = "Export your firm's branding",
                Filter = "Valvarex branding (*.begbrand)|*.begbrand",
                FileName = (editor.Value.HasFirm
                    ? string.Concat(editor.Value.FirmName.Split(Path.GetInvalidFileNameChars()))
                    : "Firm") + " branding.begbrand"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                editor.Value.Export(dialog.FileName);
                saved.Text = $"Exported to {Path.GetFileName(dialog.FileName)}. Import it on another computer, or put it in {FirmBranding.SharedFolder} for everyone on this one.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem,
                    "The branding couldn't be exported",
                    "Check that you can save to that folder.", "OK", null, null, e.Message);
            }
        }));
        actions.Children.Add(Action("Import from a file…", () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import your firm's branding",
                Filter = "Valvarex branding (*.begbrand)|*.begbrand"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // The imported branding replaces the editor's value and is saved at once rather
                // than waiting for the timer.
                editor.Value = ReportBranding.Import(dialog.FileName);
                SaveFirm();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem,
                    "The branding couldn't be imported",
                    e is InvalidDataException ? e.Message : "Check the file isn't open somewhere else.",
                    "OK", null, null, e is InvalidDataException ? null : e.Message);
            }
        }));
        card.Children.Add(actions);
        card.Children.Add(saved);
    }

    /// <summary>
    /// Builds a wrapped checkbox that saves on every user click. IsChecked == true treats an
    /// indeterminate null state as false.
    /// </summary>
    private CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            IsChecked = value,
            Margin = new Thickness(0, 10, 0, 0)
        };
        box.Click += (_, _) => { set(box.IsChecked == true); Save(); };
        return box;
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };


    /// <summary>A labelled value picked from a list.</summary>
    private StackPanel Pick(string label, double width, IEnumerable<(int Value, string Label)> choices,
        int current, Action<int> set)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        var combo = new ComboBox
        {
            Width = width,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        foreach (var (value, text) in choices)
            combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        // The selection is set before the handler is attached, so building the row never calls
        // set. _loading is checked as well in case the selection changes again during
        // construction.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == current)
            ?? combo.Items[0];
        combo.SelectionChanged += (_, _) =>
        {
            if (_loading || combo.SelectedItem is not ComboBoxItem item) return;
            set((int)item.Tag);
            Save();
        };
        row.Children.Add(combo);
        return row;
    }

    /// <summary>A comma separated list, written back when you leave the box.</summary>
    private StackPanel Words(string label, IEnumerable<string> current, Action<List<string>> set)
    {
        var holder = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        holder.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        var box = new TextBox
        {
            Text = string.Join(", ", current),
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.LostFocus += (_, _) =>
        {
            set(box.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            Save();
        };
        holder.Children.Add(box);
        return holder;
    }

    /// <summary>A label, a read-only folder box and a Browse button.</summary>
    private StackPanel FolderRow(string label, string current, Action<string> set)
    {
        var outer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        outer.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        var row = new DockPanel();
        var browse = new Button
        {
            Content = "Browse…",
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
            Margin = new Thickness(8, 0, 0, 0)
        };
        var clear = new Button
        {
            Content = "Clear",
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(clear, Dock.Right);
        DockPanel.SetDock(browse, Dock.Right);
        var box = new TextBox
        {
            Text = current,
            IsReadOnly = true,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = label };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            set(box.Text = dialog.FolderName);
            Save();
        };
        clear.Click += (_, _) => { set(box.Text = ""); Save(); };
        row.Children.Add(clear);
        row.Children.Add(browse);
        row.Children.Add(box);
        outer.Children.Add(row);
        return outer;
    }

    /// <summary>
    /// Writes the whole AppSettings.Current object, not just the changed field. AppSettings.Save
    /// reports failure by returning false, and the user then gets a dialog. Callers set the
    /// in-memory value before calling Save, so it keeps the new value even when the write fails.
    /// </summary>
    private void Save()
    {
        if (_loading) return;
        if (!AppSettings.Current.Save())
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem,
                "Settings weren't saved",
                "The settings file couldn't be written. Check that the folder isn't read-only.",
                "OK");
        }
    }
}
