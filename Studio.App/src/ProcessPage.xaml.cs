/*
 * Gathers the sources, numbering and filtering choices for one processing job in a workspace and
 * hands the result to BackgroundJobs.Submit. The boxes are filled from the workspace's last run or
 * from a chosen profile. Each edit then goes through Changed. Changed rebuilds a
 * ProcessingSettings with Read, checks it with Problems and updates the Run button, the summary
 * line and the profile note. Settings that have no box are carried in _base and copied onto every
 * Read. The NIST download and import lock the page through StartBusy and EndBusy, and ConfirmLeave
 * decides whether leaving needs a prompt.
 */
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Processing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Studio.App
{
    public partial class ProcessPage : UserControl, ILeavePage
    {
        /// <summary>
        /// Bound to SourceList in the constructor, so adding or removing a row updates the list on
        /// screen at once.
        /// </summary>
        private readonly ObservableCollection<SourceRow> _sources = [];
        /// <summary>
        /// Used to find this workspace's background jobs and its output folder, and passed to
        /// Submit.
        /// </summary>
        private readonly string _projectPath;
        /// <summary>
        /// Called once a job is submitted, with the job's id and name.
        /// </summary>
        private readonly Action<long, string> _started;
        private readonly Action _cancel;
        /// <summary>
        /// Non-null only between StartBusy and EndBusy. While it is set, Run_Click and both NIST
        /// actions return early, and Changed skips validation.
        /// </summary>
        private CancellationTokenSource? _busy;
        /// <summary>
        /// _ready stays false until the constructor has filled every box, and Source_Selected drops
        /// it briefly, so Changed and Custodian_Changed ignore the events raised by the code's own
        /// filling. _done is set once the page has been left or a job submitted, after which
        /// ConfirmLeave no longer asks.
        /// </summary>
        private bool _ready, _done;
        /// <summary>
        /// Names of earlier runs, which NextName treats as taken.
        /// </summary>
        private readonly List<string> _runNames;
        /// <summary>
        /// Earlier runs in the order Runs() gave them. NextNumberFor searches them from the end.
        /// </summary>
        private readonly List<ProcessingRunRecord> _runs;
        // This job's profile.
        private ProcessingProfile? _profile;
        /// <summary>
        /// Set while the code itself replaces the profile list or its selection, so Profile_Changed
        /// doesn't apply a profile and overwrite the boxes.
        /// </summary>
        private bool _applying;
        // Added to a profile's name when this job's choices no longer match it:
        // the profile itself isn't changed.
        internal const string ChangedMark = " (changed for this job)";
        /// <summary>
        /// Appended to a folder choice's text for a folder made on this page. Folder_Changed tests
        /// for it to pick its hint.
        /// </summary>
        private const string NewMark = " (new)";
        // Passwords tried on protected files. The typed ones are separated by
        // spaces; the password list is every non-empty line read from the chosen file.
        private List<string> _filePasswords = [];
        /// <summary>
        /// File name only, shown next to the count and recorded in PasswordSource.
        /// </summary>
        private string _passwordFile = "";
        // The profile's settings, with no page input on them, so the page can
        // carry over the settings that don't have a box - attachment numbers,
        // suffix - rather than resetting them to defaults.
        private ProcessingSettings _base = new();

        public ProcessPage(Project project, IEnumerable<string> paths, Action<long, string> started, Action cancel)
        {
            // Order matters below. The zone list must be filled before StartFrom, which looks
            // zones up in it, and _runs must be set before StartFrom, which uses NextNumberFor.
            // Handlers wired before _ready is set only call Changed, which returns early until the
            // end.
            InitializeComponent();
            _projectPath = project.FilePath;
            _started = started;
            _cancel = cancel;
            SourceList.ItemsSource = _sources;

            // If neither the local zone nor "UTC" is in the system list, nothing is selected and
            // Read falls back to "UTC".
            var zones = TimeZoneInfo.GetSystemTimeZones();
            ZoneCombo.ItemsSource = zones;
            ZoneCombo.SelectedItem = zones.FirstOrDefault(z => z.Id == TimeZoneInfo.Local.Id)
                ?? zones.FirstOrDefault(z => z.Id == "UTC");
            ZoneCombo.SelectionChanged += (_, _) => Changed();

            DedupeGlobal.Checked += (_, _) => Changed();
            DedupeCustodian.Checked += (_, _) => Changed();
            DedupeNone.Checked += (_, _) => Changed();
            FromPicker.SelectedDateChanged += (_, _) => Changed();
            ToPicker.SelectedDateChanged += (_, _) => Changed();
            // PreviewKeyDown sees F1 from any child control, so help opens wherever the focus is.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F1) { Help_Click(this, e); e.Handled = true; }
            };
            IntroText.Text =
                "1. Add folders, PSTs or archives, and say whose they are.\n"
                + "2. Pick a processing profile, then check the numbering and what to leave out.\n"
                + "3. Start processing. It runs on its own, so you can keep working, close the workspace, or pause it.\n\n"
                + "Every file found is counted. Each one becomes a document, or is listed on the job's page with the reason it didn't: a duplicate, a system file, filtered out, or an error you can try again.\n\n"
                + "The sources are only read. The output and the report (PDF) go in the workspace's folder.";

            // With a previous run, its settings set the boxes and the job name. With none, the
            // default profile does.
            var runs = project.Processing.Runs();
            _runs = runs.ToList();
            _runNames = runs.Select(r => r.Name).ToList();
            var last = runs.LastOrDefault();
            if (last is not null) StartFrom(last);
            // The profile is applied only when there is no last run, so it doesn't overwrite what
            // StartFrom just loaded.
            FillProfiles(last is null ? null : ProcessingSettings.FromJson(last.Settings).ProfileName, last is null);
            // For example, a last job named "Processing 2" gives "Processing", or "Processing 3"
            // when "Processing" and "Processing 2" are both taken.
            JobBox.Text = NextName(last is null ? "Processing" : ProcessingSettings.FromJson(last.Settings).JobName);
            foreach (var p in paths ?? [])
                AddSource(p);
            // Null selection: no folder is picked yet, so Problems keeps the job from starting
            // until one is.
            FillFolders(project, null);
            ShowNist();
            _ready = true;
            Changed();
        }

        // The built-in profiles, then the copies made in the Job settings window.
        // The profile to pick: the one this workspace last used if there is one (marked
        // "changed for this job" when the page has since moved off it), else the
        // standard one, else the first built-in.
        private void FillProfiles(string? lastProfile, bool applyIt)
        {
            // The mark is stripped so a name saved as "Email (changed for this job)" still finds
            // the "Email" profile, compared case-insensitively.
            var profiles = ProcessingProfiles.All();
            var bare = lastProfile?.Replace(ChangedMark, "", StringComparison.Ordinal);
            var choice = profiles.FirstOrDefault(p => bare is not null && p.Name.Equals(bare, StringComparison.OrdinalIgnoreCase))
                ?? profiles.FirstOrDefault(p => p.Name.Equals(ProcessingProfiles.DefaultName, StringComparison.OrdinalIgnoreCase))
                ?? profiles[0];
            // _applying covers both the new ItemsSource and the SelectedItem, since either can
            // raise SelectionChanged.
            _applying = true;
            ProfileCombo.ItemsSource = profiles;
            ProfileCombo.SelectedItem = choice;
            _applying = false;
            // _profile is set directly because Profile_Changed was held back by _applying.
            _profile = choice;
            if (applyIt) ApplyProfile(choice);
            // The page is reused: show it again and its new profiles are in the
            // list, still on the one the workspace used.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is not true || _done) return;
                var now = ProcessingProfiles.All();
                _applying = true;
                ProfileCombo.ItemsSource = now;
                ProfileCombo.SelectedItem = now.FirstOrDefault(p => _profile is not null && p.Name.Equals(_profile.Name, StringComparison.OrdinalIgnoreCase));
                _applying = false;
                if (ProfileCombo.SelectedItem is ProcessingProfile s) _profile = s;
                Changed();
            };
        }

        private void Profile_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only a choice made by the user reaches ApplyProfile. It replaces every box the
            // profile covers, and _base with it.
            if (_applying || ProfileCombo.SelectedItem is not ProcessingProfile p) return;
            _profile = p;
            ApplyProfile(p);
            Changed();
        }

        // The page's choices from a profile - or from a copy made here or in the
        // Job settings window, which is saved as a profile afterwards.
        private void ApplyProfile(ProcessingProfile p)
        {
            // _base is rebuilt from the new profile rather than kept, so settings with no box come
            // from the profile just picked and not from the last run.
            _base = new ProcessingSettings();
            p.ApplyTo(_base);
            PrefixBox.Text = p.DocIdPrefix;
            // The number continues from earlier runs with the same prefix, padded to the profile's
            // digits. For example, prefix "ABC", 7 digits and a next number of 120 give "0000120".
            // The width is clamped to 1 to 12, and a number with more digits than that isn't cut.
            StartBox.Text = NextNumberFor(p.DocIdPrefix)
                .ToString(new string('0', Math.Clamp(p.DocIdDigits, 1, 12)), CultureInfo.InvariantCulture);
            var zone = ((IEnumerable<TimeZoneInfo>?)ZoneCombo.ItemsSource ?? [])
                .FirstOrDefault(z => z.Id == p.TimeZone);
            // If the profile's zone isn't on this computer, the current zone stays.
            if (zone is not null) ZoneCombo.SelectedItem = zone;
            DedupeGlobal.IsChecked = p.Dedupe == DedupeScope.Global;
            DedupeCustodian.IsChecked = p.Dedupe == DedupeScope.Custodian;
            DedupeNone.IsChecked = p.Dedupe == DedupeScope.None;
            NistCheck.IsChecked = p.DeNist;
            TypesBox.Text = string.Join(", ", p.ExcludeTypes);
            OcrCheck.IsChecked = p.Ocr;
            CustodianFoldersCheck.IsChecked = p.FolderPerCustodian;
            // Hidden because the page now follows the profile, not the last run.
            LastRunText.Visibility = Visibility.Collapsed;
        }

        // The page's choices from the last job run in this workspace, so the next job carries on
        // from it: its numbering (at the next free number), time zone, dedupe, NIST, types, OCR and
        // folders, and the settings the page has no box for.
        private void StartFrom(ProcessingRunRecord last)
        {
            var s = ProcessingSettings.FromJson(last.Settings);
            // The last run's own settings become _base, so Read carries over its attachment
            // numbering, suffix and the other settings with no box.
            _base = s;
            PrefixBox.Text = s.DocIdPrefix;
            // The same numbering rule as ApplyProfile, with the last run's prefix and digit count.
            StartBox.Text = NextNumberFor(s.DocIdPrefix)
                .ToString(new string('0', Math.Clamp(s.DocIdDigits, 1, 12)), CultureInfo.InvariantCulture);
            var zone = ((IEnumerable<TimeZoneInfo>?)ZoneCombo.ItemsSource ?? [])
                .FirstOrDefault(z => z.Id == s.TimeZone);
            if (zone is not null) ZoneCombo.SelectedItem = zone;
            DedupeGlobal.IsChecked = s.Dedupe == DedupeScope.Global;
            DedupeCustodian.IsChecked = s.Dedupe == DedupeScope.Custodian;
            DedupeNone.IsChecked = s.Dedupe == DedupeScope.None;
            NistCheck.IsChecked = s.DeNist;
            TypesBox.Text = string.Join(", ", s.ExcludeTypes);
            OcrCheck.IsChecked = s.Ocr;
            CustodianFoldersCheck.IsChecked = s.FolderPerCustodian;
            LastRunText.Text = $"Set up like the last job here, “{last.Name}”.";
            LastRunText.Visibility = Visibility.Visible;
        }

        // The DocID after the last job run here with this prefix - or that run's
        // start when it recorded no next number - else 1.
        private long NextNumberFor(string prefix)
        {
            // Newest run first: the latest run with a matching prefix (any case) wins. For
            // example, with runs "ABC" (next 120) then "XYZ" (next 50), "abc" skips XYZ and
            // returns 120.
            for (int i = _runs.Count - 1; i >= 0; i--)
            {
                var s = ProcessingSettings.FromJson(_runs[i].Settings);
                if (!s.DocIdPrefix.Equals(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var sum = ProcessingSummary.FromJson(_runs[i].Summary);
                // A next number of 0 or less means the summary didn't record one, so that run's
                // start is used.
                return sum.NextDocNumber > 0 ? sum.NextDocNumber : s.DocIdStart;
            }
            return 1;
        }

        // True when the profile no longer matches this page - a start number
        // longer than the profile's digits isn't counted.
        internal static bool ChangedFrom(ProcessingProfile p, ProcessingSettings s)
        {
            // Key blanks the description and sorts both type lists after trimming a leading dot
            // and lowering the case. It then serializes the result. Two profiles match only when
            // these JSON strings are equal, so ".TMP, log" and "log, tmp" count as the same.
            string Key(ProcessingProfile x)
            {
                // Extensions are case-insensitive and take a dot or don't, whatever
                // the profile holds or this page held.
                var n = x.Copy("");
                n.Description = "";
                n.OnlyTypes = n.OnlyTypes.Select(t => t.TrimStart('.').ToLowerInvariant()).Order().ToList();
                n.ExcludeTypes = n.ExcludeTypes.Select(t => t.TrimStart('.').ToLowerInvariant()).Order().ToList();
                return JsonSerializer.Serialize(n);
            }
            var o = ProcessingProfile.From(s, p.Name, "");
            // The page's digit count is the length of the start text, so "00000120" against a
            // 7-digit profile gives 8. It is capped back to 7 here, but a shorter start is still a
            // change.
            if (o.DocIdDigits > p.DocIdDigits) o.DocIdDigits = p.DocIdDigits;
            return Key(o) != Key(p);
        }

        // What the chosen profile is, and whether this job's settings move off it.
        private void ShowProfileText()
        {
            if (_profile is null) { ProfileText.Text = ""; return; }
            // Read is called on each refresh, so the note follows every edit. It runs before the
            // _busy check in Changed, so it keeps updating while the page is locked.
            var changed = ChangedFrom(_profile, Read());
            ProfileText.Text = MainWindow.ProfileSummary(_profile)
                + (changed ? "\nSome choices below are changed for this job. The profile itself stays as it is." : "");
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            var s = Read();
            // FreeName is given "<profile> copy" as the suggestion.
            var suggest = _profile is null ? "My profile" : ProcessingProfiles.FreeName(_profile.Name + " copy");
            // The check returns null to accept. It rejects a blank name and one Find already
            // knows.
            var name = IdDialog.Ask(Owner, "Save as a profile", "A name for these choices. Later jobs, in any workspace, can pick it.",
                suggest, "Save", t => t.Trim().Length == 0 ? "Give the profile a name."
                    : ProcessingProfiles.Find(t) is null ? null : $"There's already a profile called {t.Trim()}.");
            if (name is null) return;
            var profile = ProcessingProfile.From(s, name.Trim(), "");
            // The name is trimmed here as it was in the check, so the saved name is the one that
            // was checked.
            try { ProcessingProfiles.Save(profile); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            { IdDialog.Show(Owner, IdDialogKind.Problem, "The profile wasn't saved", ex.Message); return; }
            // The list is reloaded and the saved profile selected under _applying, so the boxes
            // stay as they are and now match it. If the reloaded list lacks it, the object just
            // saved is used.
            var profiles = ProcessingProfiles.All();
            _applying = true;
            ProfileCombo.ItemsSource = profiles;
            ProfileCombo.SelectedItem = profiles.FirstOrDefault(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
            _applying = false;
            _profile = ProfileCombo.SelectedItem as ProcessingProfile ?? profile;
            Changed();
        }

        /// <summary>
        /// Does nothing when the page isn't on a MainWindow.
        /// </summary>
        private void ManageProfiles_Click(object sender, RoutedEventArgs e)
            => (Owner as MainWindow)?.ShowProcessingProfiles();

        // The name minus a trailing number, then "<name> 2", "<name> 3"... until
        // it's free here and among the waiting jobs.
        private string NextName(string name)
        {
            // Running or waiting jobs in this workspace plus past runs, compared
            // case-insensitively.
            var taken = BackgroundJobs.InProject(_projectPath).Select(j => j.Job.Name)
                .Concat(_runNames).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only a number after whitespace is stripped: "Processing 4" becomes "Processing", but
            // "Batch12" stays whole.
            var b = System.Text.RegularExpressions.Regex.Replace(name, @"\s+\d+$", "");
            if (b.Length == 0) b = "Processing";
            if (!taken.Contains(b)) return b;
            // No upper bound. It stops at the first free number, and there always is one since the
            // set is finite.
            for (int i = 2; ; i++) if (!taken.Contains($"{b} {i}")) return $"{b} {i}";
        }

        private void AddSource(string path)
        {
            // Quotes and a trailing backslash are removed so the same folder pasted or picked two
            // ways is found as a duplicate by the case-insensitive check. A drive root such as
            // "C:\" keeps its backslash, since "C:" alone means the drive's current folder.
            path = path.Trim().Trim('"').TrimEnd('\\');
            // Runs after the backslash is trimmed, so both "C:\" and "C:" end up as "C:\".
            if (path.Length == 2 && path[1] == ':') path += "\\";
            // A blank path, or one already listed in any case, is ignored without a message.
            if (path.Length == 0 || _sources.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            // The custodian starts as the folder's name, or the file's without its extension.
            var name = Directory.Exists(path) ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            _sources.Add(new SourceRow(path, string.IsNullOrWhiteSpace(name) ? "Custodian" : name));
            Changed();
        }

        // The window this page is on. Every file dialog passes it, so each one
        // centres on Begdocs rather than on the screen.
        private Window? Owner => Window.GetWindow(this);

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Multiselect lets several folders be added at once. AddSource drops any that are
            // already listed.
            var dialog = new OpenFolderDialog { Title = "Add folders to process", Multiselect = true };
            if (dialog.ShowDialog(Owner) != true) return;
            foreach (var folder in dialog.FolderNames) AddSource(folder);
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // The filter only narrows what the dialog shows; "All files" lets any file through.
            var dialog = new OpenFileDialog
            {
                Title = "Add files to process",
                Multiselect = true,
                Filter = "Mailboxes, emails and archives|*.pst;*.ost;*.mbox;*.mbx;*.eml;*.msg;*.zip;*.7z;*.rar|All files|*.*",
            };
            if (dialog.ShowDialog(Owner) != true) return;
            foreach (var file in dialog.FileNames) AddSource(file);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, because removing rows changes SelectedItems
            // during the loop.
            foreach (var row in SourceList.SelectedItems.Cast<SourceRow>().ToList()) _sources.Remove(row);
            Changed();
        }

        private void Source_Selected(object sender, SelectionChangedEventArgs e)
        {
            var row = SourceList.SelectedItem as SourceRow;
            RemoveButton.IsEnabled = SourceList.SelectedItems.Count > 0;
            // The custodian box edits only the selected row, so it is disabled when several rows
            // are selected.
            CustodianBox.IsEnabled = row is not null && SourceList.SelectedItems.Count == 1;
            // _ready is off while the box is filled, so Custodian_Changed doesn't write the text
            // back or revalidate.
            _ready = false;
            CustodianBox.Text = row?.Custodian ?? "";
            _ready = true;
        }

        private void Custodian_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_ready || SourceList.SelectedItem is not SourceRow row) return;
            // Trimmed, so a custodian of only spaces becomes empty and Problems flags it.
            row.Custodian = CustodianBox.Text.Trim();
            Changed();
        }

        private void FillFolders(Project project, string? select)
        {
            List<Choice<string>> choices =
            [
                new("", "Top of the workspace")
            ];
            // Paths are de-duplicated case-insensitively and sorted by the current culture, after
            // the fixed top-of-workspace entry.
            choices.AddRange(project.Folders.All().Select(f => project.Folders.PathOf(f.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new Choice<string>(p, p)));
            FolderCombo.ItemsSource = choices;
            // With a null select nothing is picked. The constructor relies on this so the user
            // must choose.
            FolderCombo.SelectedItem = select is null
                ? null : choices.FirstOrDefault(c => string.Equals(c.Value, select, StringComparison.OrdinalIgnoreCase));
        }

        private void Folder_Changed(object sender, SelectionChangedEventArgs e)
        {
            var folder = (FolderCombo.SelectedItem as Choice<string>)?.Value;
            // Null means nothing is picked, and an empty value is the top of the workspace.
            // Otherwise NewMark on the text tells a folder made on this page from one already
            // filed.
            FolderHint.Text = folder is null
                ? "Pick a folder, or the top of the workspace."
                : folder.Length == 0
                    ? "The documents go at the top of the workspace."
                    : (FolderCombo.SelectedItem as Choice<string>)!.Text.EndsWith(NewMark, StringComparison.Ordinal)
                        ? "The folder is made when the job starts."
                        : "The documents go in this folder.";
            Changed();
        }

        // The subfolder list holds only what's filed - a folder becomes real when
        // a document goes in it. This one shows at once, marked new, to be filed
        // into by the job.
        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            // The new folder goes under the selected one, or at the top when nothing is selected.
            var parent = (FolderCombo.SelectedItem as Choice<string>)?.Value ?? "";
            var name = IdDialog.Ask(Owner, "New folder", parent.Length > 0 ? $"Inside “{parent}”." : "At the top of the workspace.",
                "", "Make")?.Trim();
            if (string.IsNullOrEmpty(name)) return;
            // Backslash is the separator in folder paths here, so a name with either slash would
            // split into levels.
            if (name.IndexOfAny(['\\', '/']) >= 0)
            { IdDialog.Show(Owner, IdDialogKind.Problem, "That folder couldn't be made", "A folder name can't have \\ or / in it."); return; }
            var path = parent.Length > 0 ? parent + "\\" + name : name;
            var items = ((IEnumerable<Choice<string>>?)FolderCombo.ItemsSource ?? []).ToList();
            // A path already in the list, in any case, is just selected again rather than added
            // twice.
            var made = items.FirstOrDefault(c => string.Equals(c.Value, path, StringComparison.OrdinalIgnoreCase));
            if (made is null)
            {
                made = new Choice<string>(path, path + NewMark);
                items.Add(made);
                // The top entry stays first, and the rest are re-sorted with the new one in place.
                // For example, adding "Mail" between "Contracts" and "Notes" keeps "Top of the
                // workspace" first.
                items = [items[0], .. items.Skip(1).OrderBy(c => c.Value, StringComparer.CurrentCultureIgnoreCase)];
                FolderCombo.ItemsSource = items;
            }
            // Selecting fires Folder_Changed, which shows the hint that the folder is made when
            // the job starts and revalidates.
            FolderCombo.SelectedItem = made;
        }

        // The NIST list
        private void ShowNist()
        {
            // A null from ReadInfo means no list is on this computer. The text, tooltip and button
            // all switch on it.
            var info = NistList.ReadInfo();
            NistText.Text = info is null
                ? "No NIST list on this computer yet."
                : $"NIST list {info.Version}: {info.Count:N0} files, added {info.AddedUtc.ToLocalTime():MMM d, yyyy}.";
            NistText.ToolTip = info is null ? null
                : $"From {info.Source}. Kept in {NistList.DefaultPath}";
            GetNistButton.Content = info is null ? "Get the NIST list" : "Check for a newer list";
            GetNistButton.ToolTip = info is null
                ? "Downloads the NIST list we build from each NIST release (about 1.5 GB, once). It's kept on this computer for every workspace."
                : "Downloads the latest list if there's a newer one.";
        }

        private async void GetNist_Click(object sender, RoutedEventArgs e)
        {
            // The _busy check keeps a second click from starting another download.
            if (_busy is not null) return;
            var cancel = StartBusy();
            try
            {
                SummaryText.Text = "Looking for the latest NIST list…";
                var release = await NistDownload.LatestAsync(cancel.Token);
                var have = NistList.ReadInfo();
                // Versions are compared case-insensitively. A match ends here before any dialog,
                // and the finally block still unlocks the page.
                if (have is not null && string.Equals(have.Version, release.Version, StringComparison.OrdinalIgnoreCase))
                { SummaryText.Text = $"You have the latest NIST list ({release.Version})."; return; }
                // Only the first button, "Download", returns 0. Any other result, including
                // closing the dialog, stops without downloading.
                if (IdDialog.Show(Owner, IdDialogKind.Question, "Download the NIST list?",
                        $"NIST list {release.Version}: {release.Count:N0} known system and program files. "
                        + $"The download is {NistDownload.Size(release.Bytes)}, once, and it's kept on this computer for every workspace.", "Download", null, "Not now") != 0)
                { SummaryText.Text = ""; return; }
                // The Progress object is created on the UI thread, so its callback runs there and
                // can touch the controls.
                var progress = new Progress<(long Done, long Total, string Phase)>(p =>
                {
                    BusyProgress.IsIndeterminate = p.Total <= 0;
                    // The value is a 0-to-1 fraction, capped at 1. For example, 300 of 1200 gives
                    // 0.25. A total of zero or less makes the bar indeterminate and shows only the
                    // phase.
                    if (p.Total > 0) BusyProgress.Value = Math.Min(1, (double)p.Done / p.Total);
                    SummaryText.Text = p.Total > 0
                        ? $"{p.Phase}: {NistDownload.Size(p.Done)} of {NistDownload.Size(p.Total)}"
                        : p.Phase + "…";
                });
                await NistDownload.InstallAsync(release, progress: progress, cancel: cancel.Token);
                ShowNist();
                // A newly installed list is switched on for this job, and the check box change
                // revalidates through Changed.
                NistCheck.IsChecked = true;
                SummaryText.Text = "The NIST list is ready. It's kept on this computer for every workspace.";
            }
            catch (OperationCanceledException) { SummaryText.Text = "Stopped. The NIST list wasn't changed."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or InvalidOperationException or System.Net.Http.HttpRequestException or JsonException)
            {
                // Cleared so EndBusy leaves the summary to Changed; the reason is shown in the
                // dialog.
                SummaryText.Text = "";
                IdDialog.Show(Owner, IdDialogKind.Problem, "The NIST list couldn't be downloaded",
                    "Check the internet connection and try again. If you have the list as a file, use “Use a list I have…”.", "OK", null, null, ex.Message);
            }
            finally { EndBusy(); }
        }

        private async void AddNist_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Pick the NIST list",
                Filter = "NIST lists (*.idnist;*.zip;*.db;*.txt;*.csv)|*.idnist;*.zip;*.db;*.txt;*.csv|All files|*.*",
            };
            // The _busy check comes after the dialog, so a download started meanwhile still blocks
            // the import.
            if (dialog.ShowDialog(Owner) != true || _busy is not null) return;
            var cancel = StartBusy();
            try
            {
                var progress = new Progress<(long Count, string Phase)>(p => SummaryText.Text = $"{p.Phase}: {p.Count:N0}");
                // Import runs on a worker thread so the page stays responsive, and the token can
                // stop it.
                await Task.Run(() => NistList.Import(dialog.FileName, progress: progress, cancel: cancel.Token), cancel.Token);
                ShowNist();
                NistCheck.IsChecked = true;
                SummaryText.Text = "The NIST list is added. It's kept on this computer for every workspace.";
            }
            catch (OperationCanceledException) { SummaryText.Text = "Stopped. The NIST list wasn't changed."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            {
                SummaryText.Text = "";
                IdDialog.Show(Owner, IdDialogKind.Problem, "The NIST list couldn't be added",
                    "Pick a NIST list file (.idnist), the RDS download from NIST (.zip or .db), or a text file with one SHA-1 hash per line.", "OK", null, null, ex.Message);
            }
            finally { EndBusy(); }
        }

        // Every password to try, for any file or archive - the ones typed (a
        // job can span several custodians' files) and every line of the chosen
        // file.
        private List<string> Passwords => PasswordBox.Password.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Concat(_filePasswords).Distinct().ToList();

        private void Password_Changed(object sender, RoutedEventArgs e) => ShowPasswords();

        private void PasswordFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Pick a password list (one per line)",
                Filter = "Text files (*.txt)|*.txt|All files|*.*",
            };
            if (dialog.ShowDialog(Owner) != true) return;
            try
            {
                // Only empty lines are dropped; lines are otherwise kept whole. The file name is
                // set only after the read succeeds, so a failed read keeps the previous list.
                _filePasswords = File.ReadAllLines(dialog.FileName).Where(l => l.Length > 0).ToList();
                _passwordFile = Path.GetFileName(dialog.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { IdDialog.Show(Owner, IdDialogKind.Problem, "The password list couldn't be read", "Check the file isn't open in another program.", "OK", null, null, ex.Message); }
            ShowPasswords();
        }

        private void ShowPasswords()
        {
            var n = Passwords.Count;
            // For example, 3 typed and 40 from "list.txt" with no overlap gives the count of 43
            // followed by "(40 from list.txt)".
            PasswordText.Text = n == 0 ? "No passwords"
                : _filePasswords.Count > 0 ? $"{FilterText.Count(n, "password")} ({_filePasswords.Count:N0} from {_passwordFile})"
                : FilterText.Count(n, "password");
        }

        // Where the passwords came from, recorded on the run.
        private string PasswordSource => _filePasswords.Count > 0
            ? _passwordFile + (PasswordBox.Password.Length > 0 ? " and typed" : "")
            : PasswordBox.Password.Length > 0 ? "typed" : "";

        private void Settings_Changed(object sender, RoutedEventArgs e) => Changed();

        // This page's settings, with the ones the profile holds and the page has
        // no box for.
        private ProcessingSettings Read()
        {
            // The start text sets both the number and the width. "0000120" gives 120 with 7
            // digits. NumberStyles.None rejects signs, spaces and separators, and a rejected or
            // empty start becomes -1, which Problems reports.
            var start = StartBox.Text.Trim();
            // Checks are compared with true because IsChecked is a nullable bool.
            var s = new ProcessingSettings
            {
                JobName = JobBox.Text.Trim().Length > 0 ? JobBox.Text.Trim() : "Processing",
                Sources = _sources.Select(s => new ProcessingSource(s.Path, s.Custodian)).ToList(),
                OutputFolder = Workspace.FolderFor(_projectPath),
                DocIdPrefix = PrefixBox.Text.Trim(),
                DocIdStart = long.TryParse(start, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1,
                DocIdDigits = Math.Max(1, start.Length),
                Folder = (FolderCombo.SelectedItem as Choice<string>)?.Value ?? "",
                FolderPerCustodian = CustodianFoldersCheck.IsChecked == true,
                TimeZone = (ZoneCombo.SelectedItem as TimeZoneInfo)?.Id ?? "UTC",
                Dedupe = DedupeCustodian.IsChecked == true ? DedupeScope.Custodian : DedupeNone.IsChecked == true ? DedupeScope.None : DedupeScope.Global,
                DeNist = NistCheck.IsChecked == true,
                DateFrom = DatesCheck.IsChecked == true ? FromPicker.SelectedDate : null,
                DateTo = DatesCheck.IsChecked == true ? ToPicker.SelectedDate : null,
                ExcludeTypes = TypesBox.Text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(t => t.TrimStart('*', '.')).Where(t => t.Length > 0).ToList(),
                Passwords = Passwords,
                PasswordSource = PasswordSource,
                Ocr = OcrCheck.IsChecked == true,
                AppVersion = MainWindow.CurrentVersion.ToString(3),
            };
            // Settings with no box on the page are copied from _base, whether it came from the
            // last run or the profile, so they aren't reset to defaults.
            s.AttachmentNumbers = _base.AttachmentNumbers;
            s.SuffixSeparator = _base.SuffixSeparator;
            s.SuffixDigits = _base.SuffixDigits;
            s.KeepFamiliesWhole = _base.KeepFamiliesWhole;
            // The list is copied, so changing this job's list doesn't change _base.
            s.OnlyTypes = [.. _base.OnlyTypes];
            s.SkipInlineImages = _base.SkipInlineImages;
            s.FillDuplicateFields = _base.FillDuplicateFields;
            s.KeepSourceFolders = _base.KeepSourceFolders;
            s.OcrLanguage = _base.OcrLanguage;
            s.MaxDepth = _base.MaxDepth;
            s.OpenArchives = _base.OpenArchives;
            s.ExtractEmbeddedFiles = _base.ExtractEmbeddedFiles;
            s.ExtractEmbeddedPictures = _base.ExtractEmbeddedPictures;
            s.DedupeIncludeBcc = _base.DedupeIncludeBcc;
            s.DedupeAgainstWorkspace = _base.DedupeAgainstWorkspace;
            s.HelperFolder = AppSettings.Current.HelperFolder;
            // The profile this job is, its name marked when the page has moved
            // off what it says.
            s.ProfileName = _profile is null ? "" : _profile.Name + (ChangedFrom(_profile, s) ? ChangedMark : "");
            return s;
        }

        // What holds a job back, in order: the sources, the folder and the
        // numbering the page owns, the dates, the NIST list on this computer,
        // a job that's already on, then whatever the settings themselves say.
        private List<string> Problems(ProcessingSettings s)
        {
            var problems = new List<string>();
            // With no sources, only that message is returned. Changed shows only the first
            // problem, so the order of the checks sets which one the user sees.
            if (s.Sources.Count == 0) { problems.Add("Add a folder or file to process."); return problems; }
            if (s.Sources.Any(x => x.Custodian.Length == 0)) problems.Add("Give every source a custodian.");
            // This checks the combo itself, since Read turns no selection into the top of the
            // workspace.
            if (FolderCombo.SelectedItem is null) problems.Add("Pick the workspace folder the documents go in.");
            if (s.DocIdStart < 0) problems.Add("The DocID start must be a number, such as 0000001.");
            if (DatesCheck.IsChecked == true && s.DateFrom is null && s.DateTo is null)
                problems.Add("Pick a from or to date, or untick the dates.");
            // ReadInfo is checked on each validation, so a list removed elsewhere is caught.
            if (s.DeNist && NistList.ReadInfo() is null) problems.Add("Get the NIST list first, or untick it.");
            // One job at a time per workspace: two at once would have overlapping DocIDs.
            var busy = BackgroundJobs.InProject(_projectPath).FirstOrDefault(j => j.CanStop);
            if (busy is not null) problems.Add($"“{busy.Job.Name}” hasn't finished. Let it finish, or stop it, before starting another: their DocIDs would overlap.");
            // The settings' own checks come last, after the page's own.
            problems.AddRange(s.Validate());
            return problems;
        }

        private void Changed()
        {
            if (!_ready) return;
            // Updated before the _ready guard's later steps, so ticking the dates turns the date
            // pickers on at once.
            DatesPanel.IsEnabled = DatesCheck.IsChecked == true;
            ShowProfileText();
            // While busy, the summary line shows progress, so validation mustn't overwrite it.
            if (_busy is not null) return;
            var problems = Problems(Read());
            RunButton.IsEnabled = problems.Count == 0;
            SummaryText.Text = problems.Count == 0 ? $"Ready to process {FilterText.Count(_sources.Count, "source")}." : problems[0];
        }

        // The page locks while the NIST list is downloaded or added; the last
        // message stays on the summary line afterwards.
        private CancellationTokenSource StartBusy()
        {
            // The source is kept in _busy so ConfirmLeave can cancel it, and returned for the
            // caller's token.
            _busy = new CancellationTokenSource();
            OptionsPanel.IsEnabled = false;
            RunButton.IsEnabled = false;
            BusyProgress.Value = 0;
            BusyProgress.IsIndeterminate = true;
            BusyProgress.Visibility = Visibility.Visible;
            return _busy;
        }

        private void EndBusy()
        {
            _busy = null;
            OptionsPanel.IsEnabled = true;
            BusyProgress.Visibility = Visibility.Collapsed;
            // Changed sets the summary to "Ready" or the first problem. The last busy message is
            // put back over it when there is one, and an empty one lets Changed's text stand.
            var showing = SummaryText.Text;
            Changed();
            if (showing.Length > 0) SummaryText.Text = showing;
        }

        // The job is submitted to run on its own; going back won't stop it.
        private void Run_Click(object sender, RoutedEventArgs e)
        {
            if (_busy is not null) return;
            // Validated again on click, because Problems also depends on other running jobs and
            // the NIST list, which can change after the button was enabled.
            var settings = Read();
            var problems = Problems(settings);
            if (problems.Count > 0) { SummaryText.Text = problems[0]; return; }
            try
            {
                var job = BackgroundJobs.Submit(_projectPath, settings);
                // _done is set before the callback so leaving the page afterwards doesn't ask for
                // confirmation.
                _done = true;
                _started(job, settings.JobName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or System.ComponentModel.Win32Exception
                or Microsoft.Data.Sqlite.SqliteException)
            {
                IdDialog.Show(Owner, IdDialogKind.Problem, "Processing couldn't start",
                    ex is FileNotFoundException ? "The part of Begdocs that runs jobs in the background is missing. Reinstall Begdocs." : "Nothing was changed. Try again.",
                    "OK", null, null, ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The same prompt as leaving by other means. Declining keeps the page as it is.
            if (!ConfirmLeave()) return;
            _done = true;
            _cancel();
        }

        public bool ConfirmLeave()
        {
            // Once processing has begun, going back doesn't stop it - the job runs
            // on. With no sources added, leaving loses nothing.
            if (_done || _sources.Count == 0) { _busy?.Cancel(); return true; }
            // Only the first button, "Leave", returns 0. Any other result keeps the user on the
            // page.
            if (IdDialog.Show(Owner, IdDialogKind.Question, "Leave without processing?",
                    "The sources and settings here won't be kept.", "Leave", null, "Stay") != 0) return false;
            _busy?.Cancel();
            // Marked done so a second ConfirmLeave on the way out doesn't ask again.
            _done = true;
            return true;
        }

        // The shared F1 topic for this page, from anywhere on it.
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            if (Owner is { } owner) HelpTopics.Show(owner, HelpTopics.Processing);
        }

        /// <summary>
        /// A row in the source list. Path is fixed, and only Custodian can be edited and raises a
        /// change.
        /// </summary>
        private sealed class SourceRow(string path, string custodian) : INotifyPropertyChanged
        {
            public string Path { get; } = path;
            public string Shown
            {
                get
                {
                    var folder = Path_Directory(Path);
                    var leaf = folder?.Length > 0 ? Path_Leaf(folder) : "";
                    // The parent folder and the leaf are shown after an ellipsis, so
                    // "D:\Data\Smith\mail.pst" shows "…\Smith\mail.pst". When there is no parent
                    // name, as for a drive root or a file at a root, the full path is shown.
                    return leaf?.Length > 0 ? $"…\\{leaf}\\{Path_Leaf(Path)}" : Path;
                }
            }
            private string custodian = custodian;
            public string Custodian
            {
                get => custodian;
                // Raising the change lets the list show the new custodian as it is typed.
                set { custodian = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Custodian))); }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            private static string? Path_Directory(string p) => System.IO.Path.GetDirectoryName(p);
            private static string Path_Leaf(string p) => System.IO.Path.GetFileName(p);
        }
    }
}
