/*
 * Sets up and runs clawbacks of produced documents, keeps the grid's color rules and
 * repeated-value highlighting, deletes picked documents, and builds the document browser's tabs
 * and column-view picker. A clawback goes from NewClawback, which builds it from the picked
 * production and the last saved clawback, to RunClawback, which does the work on a background
 * thread with its own Project opened from the same file path. RunClawback then saves the outcome
 * and can lead on to ClawbackLetter. Color rules flow from SaveColorRules through LoadColorRules
 * into FindHighlight, and RefreshDuplicates fills in the repeated values later. _clawbackRunning
 * and _dupQuery are shared between the synchronous entry points and the async work.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Clawbacks;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Imaging;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.Json;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// Opens the set-up for a new clawback of a production's documents. The production's own
    /// look is the start of it, so a letter and a replacement volume match what was produced.
    /// </summary>
    private void NewClawback(SetItem? production)
    {
        // _clawbackRunning allows one clawback at a time; RunClawback sets it before its first
        // await and clears it in its finally block.
        if (_project is null || _clawbackRunning)
        {
            return;
        }

        // Each entry pairs a production id (Item1) with Item2 and Item3; the volume-name callback
        // below tests Item2 for null and reads Item3 as a file path.
        var productions = ProducedProductions();
        if (productions.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Nothing produced yet",
                "A clawback takes back documents from a production that went out. Produce one first.");
            return;
        }

        var store = new ClawbackStore(_project);
        // A new one starts from the last that was set up, so the recipient and sender don't
        // need typing again for each.
        var seed = store.All().FirstOrDefault();
        // With no earlier clawback, seed is null and every contact field starts empty; the
        // production is the one passed in, or else the first in the produced list.
        var clawback = new Studio.Core.Clawbacks.Clawback
        {
            Name = store.NewName(),
            ProductionId = production?.Id ?? productions[0].Item1,
            Recipient = seed?.Recipient ?? "",
            RecipientFirm = seed?.RecipientFirm ?? "",
            RecipientAddress = seed?.RecipientAddress ?? "",
            Matter = seed?.Matter ?? "",
            SenderName = seed?.SenderName ?? "",
            SenderFirm = seed?.SenderFirm ?? "",
        };

        // "Every layer" always comes first, and Distinct drops a redaction layer with that exact
        // name, so layers A and B give Every layer, A, B.
        var layers = new[] { "Every layer" }.Concat(RedactionLayerNames()).Distinct().ToList();

        // The two callbacks capture this local rather than the field, so they keep using the
        // project that was open when the window was shown.
        var project = _project;
        // The first callback maps a document id to its grid row id, or null when Find has no
        // match; the second proposes the replacement volume's name for a chosen production.
        var chosen = ClawbackWindow.Ask(this, clawback, productions, layers,
            id => project.Documents.Find(id)?.RowId,
            id =>
            {
                // FirstOrDefault on a tuple list gives the default tuple when no id matches, so
                // Item2 is null and the fixed name is used; otherwise the next name is worked out
                // from Item3's folder and file name.
                var match = productions.FirstOrDefault(p => p.Item1 == id);
                return match.Item2 is null
                    ? "VOL001_CB01"
                    : Studio.Imaging.Production.ClawbackRun.NextVolumeName(
                        Path.GetDirectoryName(match.Item3), Path.GetFileName(match.Item3));
            });
        // Null means the window was cancelled, and nothing is saved.
        if (chosen is null)
        {
            return;
        }

        // The saved clawback is used from here on, so its ProductionId decides the production
        // whose settings are read; the history note reads, for example, "Set up: 1,250 documents
        // from …".
        var created = store.Save(chosen, $"Set up: {chosen.Documents.Count:N0} documents from {chosen.ProductionName}");

        // The summary file, the one that is read cold, looks like the production it takes
        // documents from. The production's settings decide how it goes out.
        var produced = new ItemStore(_project).Get(created.ProductionId);
        // The font size falls back to 10 when the production's font_size setting is missing or
        // isn't an invariant-culture number, so "11.5" gives 11.5 and "abc" gives 10.
        var folder = OutputFolderFor(produced);
        // The pages are given the previous production's headers and footers as they stand now,
        // not as they were when the clawback was made: a stamp on the production afterwards
        // shows on the replacement.
        var plan = new Studio.Imaging.Production.ClawbackPlan
        {
            OutputFolder = folder,
            Stamps = new Dictionary<StampSpot, string>
            {
                [StampSpot.TopLeft] = ProdSetting(produced, "brand_left_header"),
                [StampSpot.TopCentre] = ProdSetting(produced, "brand_center_header"),
                [StampSpot.TopRight] = ProdSetting(produced, "brand_right_header"),
                [StampSpot.BottomLeft] = ProdSetting(produced, "brand_left_footer"),
                [StampSpot.BottomCentre] = ProdSetting(produced, "brand_center_footer"),
                [StampSpot.BottomRight] = ProdSetting(produced, "brand_right_footer"),
            },
            Font = ProdSetting(produced, "font"),
            FontSize = double.TryParse(ProdSetting(produced, "font_size"), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var size) ? size : 10,
        };

        // The task is not awaited, so NewClawback returns at once while the run goes on;
        // RunClawback reports its own outcome.
        _ = RunClawback(created, plan);
    }

    /// <summary>
    /// Runs a saved clawback in the background, then records the outcome on the clawback and
    /// reports it, but only if the same workspace is still open.
    /// </summary>
    private async Task RunClawback(Studio.Core.Clawbacks.Clawback clawback,
        Studio.Imaging.Production.ClawbackPlan plan)
    {
        // The path is kept so the background work can open the workspace itself, and so the check
        // after the run can tell whether another workspace was opened meanwhile.
        var path = _project!.FilePath;
        _clawbackRunning = true;
        StatusText.Text = $"Clawing back {clawback.Documents.Count:N0} documents…";
        ShowPage(ClawbacksKey, refresh: true);
        Mouse.OverrideCursor = Cursors.AppStarting;

        // Progress created here posts each report back to the UI thread, so the status can be set
        // from the background; a report reads like "Writing pages  (120 of 1,250)".
        var progress = new Progress<(int Done, int Total, string Note)>(p =>
            StatusText.Text = $"{p.Note}  ({p.Done:N0} of {p.Total:N0})");

        Studio.Imaging.Production.ClawbackResult? result = null;
        Exception? failure = null;
        try
        {
            result = await Task.Run(() =>
            {
                // The background thread opens and disposes its own Project from the path instead
                // of sharing _project across threads.
                using var project = Project.Open(path);
                return Studio.Imaging.Production.ClawbackRun.Run(project, clawback, plan, progress);
            });
        }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or SqliteException)
        {
            // Only these exception types are recorded as a failure; the finally clears the running
            // flag and the cursor whether or not the run threw.
            failure = e;
        }
        finally
        {
            _clawbackRunning = false;
            Mouse.OverrideCursor = null;
        }

        // If the workspace was closed, or a different file was opened during the run (paths
        // compared ignoring case), nothing is saved or shown.
        if (_project is null || !string.Equals(_project.FilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var store = new ClawbackStore(_project);
        // A null result with no exception is also treated as a failure, and it is reported with a
        // generic problem.
        if (failure is not null || result is null)
        {
            // The clawback is saved with the "Didn't finish" status, and the rest of its set-up is
            // left unchanged.
            store.Save(clawback with { Status = "Didn't finish" }, "Stopped with a problem");
            ShowPage(ClawbacksKey, refresh: true);
            ShowError("The clawback didn't finish.", failure ?? new InvalidOperationException("Unknown problem."));
            return;
        }

        // Status becomes "Done, with things to know" when any problems came back; RanOn uses the
        // round-trip "O" format, so it can be parsed back exactly.
        var done = store.Save(clawback with
        {
            Documents = result.Documents,
            Status = result.Problems.Count > 0 ? "Done, with things to know" : "Done",
            RanOn = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
            VolumeFolder = result.VolumeFolder,
            DataFile = result.DataFile,
            ImageFile = result.ImageFile,
            Problems = result.Problems,
        }, $"Clawed back {result.Documents.Count:N0} documents: {result.SlipSheets:N0} withheld, " +
           $"{result.RedactedDocuments:N0} produced again redacted, in {clawback.Volume}. " +
           $"{result.Flagged:N0} flagged Clawed Back, {result.LogAdded:N0} added to the privilege log, " +
           $"{result.LogUpdated:N0} updated there");

        // The project is reloaded before the dialog, so the Clawed Back flags and privilege-log
        // changes show in the grid.
        ReloadProject($"Clawed back {result.Documents.Count:N0} documents into {clawback.Volume}.");
        ShowPage(ClawbacksKey, refresh: true);

        var details = new List<string>
        {
            $"Replacement volume {clawback.Volume}: {result.SlipSheets:N0} withheld with a slip sheet, {result.RedactedDocuments:N0} produced again redacted.",
            $"{result.Flagged:N0} documents marked Clawed Back on {clawback.Date}.",
            $"Privilege log: {result.LogAdded:N0} added, {result.LogUpdated:N0} updated.",
            "The production's history notes the clawback.",
        };
        // The dialog is a warning and lists the problems in its details only when there are some;
        // choosing the primary button opens the letter for the saved clawback, done.
        if (IdDialog.Show(this, result.Problems.Count > 0 ? IdDialogKind.Warning : IdDialogKind.Information,
            done.Name + " is done", string.Join(Environment.NewLine, details),
            primary: "Write the letter", secondary: "Close",
            details: result.Problems.Count > 0 ? string.Join(Environment.NewLine, result.Problems) : null)
            == IdDialogChoice.Primary)
        {
            ClawbackLetter(done);
        }
    }

    // The letter to opposing counsel can be written again at any time; its wording is kept
    // with the clawback.
    private void ClawbackLetter(Studio.Core.Clawbacks.Clawback c)
    {
        // Without an open workspace, there is nowhere to keep the letter's wording.
        if (_project is null)
        {
            return;
        }
        // The letter is given the folder the volume sits in, where the volume was written.
        var folder = Directory.Exists(c.VolumeFolder) ? Path.GetDirectoryName(c.VolumeFolder) : "";
        // When VolumeFolder no longer exists on disk, the letter is given an empty folder instead
        // of its parent.
        var text = ClawbackWindow.Letter(this, c, folder);
        // Null means the letter window was cancelled, so the stored wording stays as it was.
        if (text is null)
        {
            return;
        }
        var store = new ClawbackStore(_project);
        // The clawback is read again by Id so changes saved since c was loaded aren't overwritten;
        // c is used if the store no longer has it.
        store.Save((store.Get(c.Id) ?? c) with { LetterTemplate = text }, "Changed the letter");
    }

    /// <summary>
    /// Rebuilds FindHighlight's per-column rule lists from the workspace; rules for "Author" and
    /// "author" share one list, keyed by whichever comes first.
    /// </summary>
    private void LoadColorRules()
    {
        _colorRules = _project is null ? [] : ColorRules.Load(_project);
        FindHighlight.Rules.Clear();
        foreach (var group in _colorRules.GroupBy(r => r.Column, StringComparer.OrdinalIgnoreCase))
        {
            FindHighlight.Rules[group.Key] = [.. group];
        }
        // Duplicates are worked out per column, from a query; until that has run, there are none.
        FindHighlight.Duplicates.Clear();
    }

    /// <summary>
    /// Saving reloads the rules, which clears the duplicate sets; the grid is then refreshed at
    /// once, and the repeated-value colors come back when RefreshDuplicates finishes.
    /// </summary>
    private void SaveColorRules(List<ColorRule> rules)
    {
        if (_project is null)
        {
            return;
        }
        ColorRules.Save(_project, rules);
        LoadColorRules();
        RefreshDuplicates();
        DocGrid.Items.Refresh();
    }

    // Repeated-value colors are worked out with a query, so it runs off the UI thread, and the
    // list is only recounted for the columns that still have them coloured.
    private async void RefreshDuplicates()
    {
        if (_project is null)
        {
            return;
        }
        // Each HasDuplicates rule is matched to a grid column by header, ignoring case; rules for
        // columns not on the grid are dropped, and DistinctBy queries a column only once even if
        // several rules name it.
        var columns = _colorRules.Where(r => r.Kind == ColorRuleKind.HasDuplicates)
            .Select(r => _columns.FirstOrDefault(c => c.Header.Equals(r.Column, StringComparison.OrdinalIgnoreCase)))
            .Where(c => c is not null).Select(c => c!).DistinctBy(c => c.Header).ToList();
        // With no such columns, nothing is queried; the sets were already emptied by
        // LoadColorRules.
        if (columns.Count == 0)
        {
            return;
        }
        // Each call takes a new number; a later call raises _dupQuery, so an earlier result
        // finishing afterwards is thrown away below instead of overwriting newer sets.
        var query = ++_dupQuery;
        var path = _project.FilePath;
        try
        {
            var done = await Task.Run(() =>
            {
                // The query runs on its own Project opened from the path, off the UI thread.
                using var reader = Project.Open(path);
                // Only non-null values held by more than one document are kept, formatted as the
                // grid shows them; tallies of Smith three times and Jones once give the set
                // {Smith}, matched without case.
                return columns.Select(c => (
                    c.Header,
                    (IReadOnlySet<string>)reader.Grid.Tally(c.Info.Column).Where(t => t.Count > 1 && t.Value is not null)
                        .Select(t => CellFormat.Format(t.Value) ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase)))
                    .ToList();
            });
            if (query != _dupQuery)
            {
                return;
            }
            foreach (var (header, values) in done)
            {
                FindHighlight.Duplicates[header] = values;
            }
            DocGrid.Items.Refresh();
        }
        catch (Exception e) when (e is IOException or SqliteException or KeyNotFoundException or InvalidOperationException)
        {
            // The folder can't be looked at just now; the rows aren't coloured this time.
        }
    }

    /// <summary>
    /// Switches repeated-value coloring for one column: the first HasDuplicates rule for it is
    /// removed, or a new one is put at the front of the list using the second swatch's color.
    /// </summary>
    private void ToggleDuplicateColor(ColumnInfo info)
    {
        var rules = _colorRules.ToList();
        var index = rules.FindIndex(r => r.Kind == ColorRuleKind.HasDuplicates
            && r.Column.Equals(info.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            rules.RemoveAt(index);
        }
        else
        {
            rules.Insert(0, new ColorRule(info.Name, ColorRuleKind.HasDuplicates, null,
                ColorRulesWindow.Swatches[1].Color));
        }
        SaveColorRules(rules);
        // index was found before the change, so a value of 0 or more means the rule was just
        // removed.
        StatusText.Text = index >= 0
            ? $"Stopped coloring repeated {info.Name} values"
            : $"Coloring {info.Name} values that more than one document has";
    }

    private void ColorRules_Click(object sender, RoutedEventArgs e)
    {
        EditColorRules(CurrentColumn);
    }

    /// <summary>
    /// Opens the rule editor with every grid header; the given column's name is passed to it, and a
    /// cancelled editor changes nothing.
    /// </summary>
    private void EditColorRules(ColumnInfo? column)
    {
        if (_project is null)
        {
            return;
        }
        var columns = _columns.Select(c => c.Header).ToList();
        var window = new ColorRulesWindow(columns, _colorRules, column?.Name) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }
        SaveColorRules(window.Rules);
        // For example, 0 rules gives "No color rules", 1 gives "1 color rule", and 3 gives "3
        // color rules".
        StatusText.Text = window.Rules.Count == 0 ? "No color rules" :
            window.Rules.Count == 1 ? "1 color rule" : $"{window.Rules.Count} color rules";
    }

    /// <summary>
    /// Deletes the documents that are shown or checked, after saying how many of their files
    /// are shared with others. The files go to the recycle bin, not straight off the disk.
    /// </summary>
    private void DeleteDocuments_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null || BlockedWhileReadOnly("DeleteDocuments_Click"))
        {
            return;
        }

        // Rows in the tool scope win when it has any; otherwise the checked rows are used, copied
        // into a list.
        var rows = _toolScope is { Item2.Count: > 0 } scope
            ? scope.Item2
            : (IReadOnlyCollection<long>)(_checked.Count > 0 ? _checked.ToList() : []);
        if (rows.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No documents picked",
                "Check the documents to delete first.");
            return;
        }

        var project = _project;
        DeletePlan? plan;
        try
        {
            // The dialog calls back to plan each delete mode it offers; the wait cursor is reset
            // in the finally even when planning throws, and that exception is handled by the catch
            // below.
            plan = DeleteDocumentsDialog.Ask(this, rows.Count, mode =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    return DocumentDelete.Plan(project, rows, mode);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            ShowError("The documents couldn't be looked over for deleting.", ex);
            return;
        }
        // A null plan means the dialog was cancelled.
        if (plan is null)
        {
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        StatusText.Text = "Deleting…";
        DeleteResult result;
        try
        {
            // If the run throws one of these types, the error is shown and the rest of the method
            // is skipped, so neither the checks nor the project are touched.
            result = DocumentDelete.Run(project, plan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or SqliteException)
        {
            Mouse.OverrideCursor = null;
            ShowError("Nothing was deleted.", ex);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Checks are cleared only when the plan removes the documents themselves, so they don't
        // point at rows that are gone.
        if (plan.RemovesDocuments)
        {
            foreach (var item in plan.Documents)
            {
                _checked.Remove(item.RowId);
            }
        }

        // The same summary is used as the reload status and as the start of the warning text.
        var summary = DeleteDocumentsDialog.Done(plan, result);
        ReloadProject(summary);
        UpdateUndo();
        // For example, 1 failure gives "1 file couldn't be deleted" and 3 give "3 files couldn't
        // be deleted"; each detail line reads file, then problem.
        if (result.Failed.Count > 0)
        {
            IdDialog.Show(this, IdDialogKind.Warning,
                $"{result.Failed.Count:N0} file{(result.Failed.Count == 1 ? "" : "s")} couldn't be deleted",
                summary + " The workspace no longer links to them, so they can be deleted by hand. A file open " +
                "in another program can't be deleted until it's closed.",
                details: string.Join(Environment.NewLine, result.Failed.Select(f => f.File + ": " + f.Problem)));
        }
    }

    // The tabs switch the browser's mode.

    private void BuildDocumentsChrome()
    {
        // The flag is set before building, so the tabs and their handlers are never added twice.
        if (_docsChromeBuilt)
        {
            return; // the mass bar and the rest are laid out once
        }
        _docsChromeBuilt = true;

        // Three tabs for the browser's modes.
        (string icon, string name, string tip)[] tabs =
        [
            ("\uE8B7", "Folders", "Folders the documents came from."),
            ("\uE8EC", "Field tree", "Each choice and yes/no field, with how many documents have each value. Click one to show those documents."),
            ("\uE721", "Saved searches", "Saved searches and their folders. Click one to use it."),
        ];
        // index is copied for each pass, so each Click handler selects its own tab instead of the
        // loop's final value.
        for (var i = 0; i < tabs.Length; i++)
        {
            var (icon, name, tip) = tabs[i];
            var index = i;
            var tab = new Button
            {
                Style = Ui.Res<Style>("IconButton"),
                Width = 44,
                Height = 30,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(0),
                Content = new Border
                {
                    Width = 44, Height = 30,
                    // The bottom edge marks the selected tab.
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Child = new TextBlock
                    {
                        Text = icon, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 15,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
                ToolTip = $"{name}: {tip}",
            };
            // Screen readers read the tab's name, because the button's content is only an icon
            // glyph.
            AutomationProperties.SetName(tab, name);
            tab.Click += (_, _) =>
            {
                BrowserMode.SelectedIndex = index;
                UpdateBrowserTabs();
            };
            _browserTabs.Add(tab);
            BrowserTabs.Children.Add(tab);
        }
        // The tabs' look is also updated when the mode changes in ways other than a tab click.
        BrowserMode.SelectionChanged += (_, _) => UpdateBrowserTabs();
        UpdateBrowserTabs();

        BuildMassBar();
        UpdateMassBar();
        BuildViewPicker();
        RefreshConditions();
    }

    private void UpdateBrowserTabs()
    {
        for (var i = 0; i < _browserTabs.Count; i++)
        {
            // With no mode selected (SelectedIndex -1), the first tab is shown as active.
            var active = BrowserMode.SelectedIndex == i || (BrowserMode.SelectedIndex < 0 && i == 0);
            // The border and icon built for each tab are found again through the button's content,
            // so they can be recolored.
            if (_browserTabs[i].Content is Border border && border.Child is TextBlock icon)
            {
                border.Background = active ? Ui.Brush("BrandSoft") : Brushes.Transparent;
                border.BorderBrush = active ? Ui.Brush("Brand") : Brushes.Transparent;
                icon.Foreground = active ? Ui.Brush("Brand") : Ui.Muted;
            }
        }
    }

    private void BuildMassBar()
    {
        BuildActionDock();
    }

    /// <summary>What the view picker shows while a saved search's own columns are on the grid.</summary>
    private const string SearchViewLabel = "The search's columns";

    /// <summary>The column view picker on the grid's bar: every column, then each saved view.</summary>
    private void BuildViewPicker()
    {
        // The picker is created and added to the grid bar once, if the bar's child is a Panel;
        // later calls only refresh its list.
        if (_viewPicker is null)
        {
            _viewPicker = new ComboBox { MinWidth = 150, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Which columns the list shows: every column, or a saved column view." };
            AutomationProperties.SetName(_viewPicker, "Column view");
            _viewPicker.SelectionChanged += ViewPickerChanged;
            (GridBar.Child as Panel)?.Children.Add(_viewPicker);
        }
        RefreshViewPicker();
    }

    /// <summary>Fills the picker with the workspace's views and shows the one in use, without applying it again.</summary>
    private void RefreshViewPicker()
    {
        if (_viewPicker is null) return;
        // The flag stays set while the list and selection are replaced, and the finally clears it
        // even if reading the views throws.
        _viewPickerBusy = true;
        try
        {
            var names = new List<string> { DefaultViewName };
            if (_project is not null) names.AddRange(ColumnViews.All(_project).Select(v => v.Name));
            if (_searchView is not null) names.Add(SearchViewLabel);
            _viewPicker.ItemsSource = names;
            // The search's columns come first; then the current view, if it is still in the list;
            // otherwise the default, so a deleted view falls back to DefaultViewName.
            _viewPicker.SelectedItem = _searchView is not null ? SearchViewLabel
                : _viewName is not null && names.Contains(_viewName) ? _viewName : DefaultViewName;
        }
        finally { _viewPickerBusy = false; }
    }
}
