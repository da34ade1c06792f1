/*
 * Nested helpers for the main window that capture one page's state (the window, a store or
 * project, an item, an index) and expose instance methods that are wired up as click, key, timer
 * and load handlers. The choice editor is rebuilt as a whole after each add or move, with a fresh
 * shared adder and one mover per row, all reading a newly loaded list. The processing job view
 * redraws a tab from the job's stored status and compares a state fingerprint to skip needless
 * redraws. A one-second timer drives that redraw while the job is queued or running, and a
 * deferred callback restores the scroll position. The profile editor reads its controls into a new
 * profile on each change to show a numbering example, and on save it validates and stores the
 * profile and renames the tab to match.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Fluent;
using Studio.App.Pages;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Search;
using Studio.Formats;
using Studio.Imaging;
using Studio.Processing;
using Studio.Relativity;
using Studio.Scripting;
using Studio.Media;

namespace Studio.App;

/// <summary>The main window: a document-tabbed workspace under a ribbon.</summary>
public partial class MainWindow : RibbonWindow
{
    /// <summary>Shares a set item and its store with the actions on the item's page.</summary>
    private sealed partial class SetItemPage {
        public MainWindow owner;
        public Studio.Core.Sets.ItemStore store;
        public Studio.Core.Sets.SetItem item;
        public Studio.App.Pages.SetKind kind;
        /// <summary>
        /// Invoked by OpenRun with the owner window as sender, only after prepare has run.
        /// </summary>
        public System.Windows.RoutedEventHandler run;
        /// <summary>Redraws the item's page after a change.</summary>
        public System.Action refresh;
        /// <summary>Readies the run before its window opens.</summary>
        public System.Action prepare;
        /// <summary>
        /// Shows the kind's page first and then opens the copy on it, so the copy appears as an
        /// item of that kind rather than on whatever page was showing.
        /// </summary>
        internal void CopyItem() {
            Studio.Core.Sets.SetItem copy = store.Copy(item);
            owner.ShowPage(kind.Page, true);
            owner.OpenKindItem(kind, copy, false);
        }
        /// <summary>
        /// Sets both the staged flag and the status in one save, labelled "Staged", then calls
        /// refresh so the page shows the saved values.
        /// </summary>
        internal void Stage() {
            store.Save(item.With("staged", "Yes").With("status", "Staged"), "Staged");
            refresh();
        }
        /// <summary>
        /// Writes the history entry before handing off to the export handler, so the entry is there
        /// even if the export window is cancelled.
        /// </summary>
        internal void OpenProduction() {
            store.AddHistory(item.Id, "Opened the production window");
            owner.FromPage(new System.Windows.RoutedEventHandler(owner.Export_Click));
        }
        /// <summary>
        /// Mirrors Stage, but sets staged to "No", clears the status to an empty string and labels
        /// the save "Unstaged".
        /// </summary>
        internal void Unstage() {
            store.Save(item.With("staged", "No").With("status", ""), "Unstaged");
            refresh();
        }
        internal void OpenPackage() {
            owner.FromPage(new System.Windows.RoutedEventHandler(owner.Package_Click));
        }
        /// <summary>
        /// The order matters: history is logged first, then prepare readies the run, and only then
        /// is the run handler called with a new RoutedEventArgs.
        /// </summary>
        internal void OpenRun() {
            store.AddHistory(item.Id, "Opened the run window");
            prepare();
            run(owner, new System.Windows.RoutedEventArgs());
        }
        internal void ShowTermReport() {
            owner.RunTermReport(item, false);
        }
        /// <summary>
        /// Differs from ShowTermReport only in the flag passed to RunTermReport (true here, false
        /// there).
        /// </summary>
        internal void RerunTermReport() {
            owner.RunTermReport(item, true);
        }
        internal void MakeBatches() {
            owner.MakeBatches(item);
        }
        internal void PurgeBatches() {
            owner.PurgeBatches(item);
        }
    }
    /// <summary>Matches a saved search by the name that follows the prefix.</summary>
    private sealed class SavedSearchMatch {
        public string source;
        /// <summary>
        /// Strips SavedSearchPrefix by its length without checking it, so source must be at least
        /// that long. The comparison is exact and case-sensitive: for example, the prefix followed
        /// by "Hot docs" matches only a search named "Hot docs".
        /// </summary>
        internal bool Matches(Studio.Core.Storage.SavedSearch s) {
            return s.Name == source.Substring(SavedSearchPrefix.Length);
        }
    }
    /// <summary>Draws one field's choices, with adding and reordering.</summary>
    private sealed class ChoiceList {
        public System.Windows.Controls.StackPanel panel;
        public MainWindow owner;
        public string fieldName;
        /// <summary>
        /// Clears the panel and builds it again from the project on each call, with a new adder and
        /// new movers. Because every add or move ends by calling Draw, row indexes always point
        /// into the list that was just loaded.
        /// </summary>
        internal void Draw() {
            ChoiceAdder adder = new ChoiceAdder();
            adder.list = this;
            panel.Children.Clear();
            // Copied into a List so a mover can swap two entries in place and save the whole order
            // back.
            adder.choices = System.Linq.Enumerable.ToList(owner._project.Fields.OrderedChoices(fieldName));
            adder.@add = new System.Windows.Controls.TextBox { Width = 260d, Height = 26d, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "A new choice" };
            System.Windows.Automation.AutomationProperties.SetName(adder.@add, "New choice");
            // Enter in the box does the same as the Add button.
            adder.@add.KeyDown += adder.AddOnEnter;
            System.Windows.Controls.StackPanel addRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0d, 0d, 0d, 10d) };
            addRow.Children.Add(adder.@add);
            System.Windows.Controls.Button addButton = Studio.App.Pages.Ui.Secondary("Add choice", adder.Add, "Add it to the end of the list.");
            addButton.Margin = new System.Windows.Thickness(8d, 0d, 0d, 0d);
            addRow.Children.Add(addButton);
            panel.Children.Add(addRow);
            // When there are no choices, the add row still stays above the "No choices yet." note.
            if (adder.choices.Count == 0) {
                panel.Children.Add(Studio.App.Pages.Ui.Text("No choices yet.", true, 13d, false));
            }
            // Each row gets its own mover holding its index. Up on the first row and down on the
            // last row do nothing, because MoveTo ignores targets outside the list.
            for (int i = 0; i < adder.choices.Count; i++) {
                ChoiceMover mover = new ChoiceMover { adder = adder, at = i };
                System.Windows.Controls.DockPanel row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0d, 1d, 0d, 1d) };
                System.Windows.Controls.StackPanel arrows = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // Docked right and added before the text, so the text, as the DockPanel's last
                // child, fills the rest of the row.
                System.Windows.Controls.DockPanel.SetDock(arrows, System.Windows.Controls.Dock.Right);
                arrows.Children.Add(Studio.App.Pages.Ui.Icon("\uE70E", "Move up", mover.MoveUp));
                arrows.Children.Add(Studio.App.Pages.Ui.Icon("\uE70D", "Move down", mover.MoveDown));
                row.Children.Add(arrows);
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = adder.choices[i], VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Studio.App.Pages.Ui.Brush("TextStrong") });
                panel.Children.Add(row);
            }
        }
    }
    /// <summary>Shares the choice list between the add row and the rows under it.</summary>
    private sealed class ChoiceAdder {
        public System.Windows.Controls.TextBox @add;
        public System.Collections.Generic.List<string> choices;
        public ChoiceList list;
        /// <summary>
        /// Trims the text and ignores an empty or whitespace-only entry. After a real add, Draw
        /// builds a new empty box in place of this one.
        /// </summary>
        internal void Add() {
            string choice = @add.Text.Trim();
            if (choice.Length == 0) {
                return;
            }
            list.owner._project.Fields.AddChoice(list.fieldName, choice);
            list.Draw();
        }
        internal void AddOnEnter(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Enter) {
                Add();
            }
        }
    }
    /// <summary>Shares the move and the index between the two arrows.</summary>
    private sealed class ChoiceMover {
        public int at;
        public ChoiceAdder adder;
        /// <summary>
        /// Swaps the entries at at and target, saves the full order, then redraws. For example,
        /// with [A, B, C] and at = 2, MoveUp targets 1 and saves [A, C, B]. A target below 0 or at
        /// Count or beyond returns without saving.
        /// </summary>
        internal void MoveTo(int target) {
            if (target < 0 || target >= adder.choices.Count) {
                return;
            }
            (adder.choices[at], adder.choices[target]) = (adder.choices[target], adder.choices[at]);
            adder.list.owner._project.Fields.SetChoiceOrder(adder.list.fieldName, adder.choices);
            adder.list.Draw();
        }
        internal void MoveUp() {
            MoveTo(at - 1);
        }
        internal void MoveDown() {
            MoveTo(at + 1);
        }
    }
    /// <summary>Shares the workspace with the overview's actions.</summary>
    private sealed class WorkspaceOverview {
        public Studio.Core.Workspaces.Workspace ws;
        public MainWindow owner;
        internal void OpenFolder() {
            // Quotes the project file's folder so a path with spaces reaches Explorer as one
            // argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + System.IO.Path.GetDirectoryName(ws.ProjectPath) + "\"");
        }
    }
    /// <summary>Saves the workspace's name, client and matter from the overview's form.</summary>
    private sealed class WorkspaceInfoSaver {
        public Studio.Core.Workspaces.WorkspaceInfo info;
        public WorkspaceOverview overview;
        /// <summary>
        /// Returns an error message for the form to show, or null on success. A missing "name" key
        /// keeps the current name, and a name that trims to empty is refused. Client and matter
        /// also fall back to their current values but are not trimmed. The header and breadcrumb
        /// are redrawn after saving so they show the new info.
        /// </summary>
        internal string? Save(System.Collections.Generic.IReadOnlyDictionary<string, string> values) {
            string name = values.GetValueOrDefault("name", info.Name).Trim();
            if (name.Length == 0) {
                return "A name is needed.";
            }
            overview.ws.SaveInfo(info with { Name = name, Client = values.GetValueOrDefault("client", info.Client), Matter = values.GetValueOrDefault("matter", info.Matter) });
            overview.owner.ShowWorkspaceHeader();
            overview.owner.UpdateBreadcrumb();
            return null;
        }
    }
    /// <summary>Finds one run in a list of them.</summary>
    private sealed class RunById {
        public long runId;
        internal bool Matches(Studio.Core.Storage.ProcessingRunRecord r) {
            return r.Id == runId;
        }
    }
    /// <summary>Finds the run that replaced this one, going by name.</summary>
    private sealed class LaterRunByName {
        public Studio.Core.Storage.ProcessingRunRecord run;
        internal bool Matches(Studio.Core.Storage.ProcessingRunRecord r) {
            // Uses >= so the run itself also matches. For example, for run 5 named "X", runs 5 and
            // 7 named "X" both match, but run 4 does not.
            return r.Name == run.Name && r.Id >= run.Id;
        }
    }
    /// <summary>Fills a tab with one job, redone from the job's own state rather than patched.</summary>
    private sealed class ProcessingJobView {
        public System.Collections.Generic.IReadOnlyList<RibbonAction> ribbon;
        public MainWindow owner;
        public long id;
        public RibbonActionsPanel panel;
        /// <summary>
        /// The fingerprint of the state last drawn. Refresh compares against it to skip redraws
        /// when nothing changed.
        /// </summary>
        public string shown;
        /// <summary>
        /// Non-null only while a timer is polling a queued or running job.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer? live;
        internal System.Collections.Generic.IReadOnlyList<RibbonAction> GetRibbon() {
            return ribbon;
        }
        /// <summary>
        /// Rebuilds the page from the job's stored status instead of updating controls in place.
        /// Unless force is set, it does nothing when the fingerprint matches what is already shown.
        /// </summary>
        internal void Refresh(bool force) {
            Studio.Core.Storage.Project project = owner._project;
            // With no project, or an untitled one, there is no file to read jobs from, so the tab
            // is left as it is.
            if (project == null || project.IsUntitled) {
                return;
            }
            Studio.Processing.JobStatus? status;
            try {
                // File, permission and SQLite errors are treated the same as a job that no longer
                // exists.
                status = Studio.Processing.BackgroundJobs.Get(project.FilePath, id);
            } catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException) {
                status = null;
            }
            // Replaces the page with a notice and empties the ribbon actions, telling the hub so
            // the ribbon drops the job's commands.
            if (status == null) {
                panel.Children.Clear();
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "That processing job isn't here any more.", Margin = new System.Windows.Thickness(24d), Foreground = Studio.App.Pages.Ui.Brush("TextStrong") });
                ribbon = System.Array.Empty<RibbonAction>();
                RibbonActionsHub.Changed();
                return;
            }
            Studio.Core.Storage.ProcessingJobRecord job = status.Job;
            // Joins every field that the page shows with '|'. A change in any one of them (for
            // example Done going from 40 to 41) makes the string differ and forces a redraw.
            string state = $"{job.State}|{job.Stage}|{job.Step}|{job.Done}|{job.Total}|{job.Request}|{status.Interrupted}|{job.RunId}|{job.Message}";
            if (!force && state == shown) {
                return;
            }
            shown = state;
            // The offset is read only when a previous page is present. A missing scroll viewer
            // counts as 0.
            double offset = panel.Children.Count > 0 ? MainWindow.FindScroll(panel)?.VerticalOffset ?? 0d : 0d;
            // Passes RefreshNow so actions on the new page can force an immediate redraw after
            // they act.
            var (page, actions) = owner.BuildProcessingJobPage(status, RefreshNow);
            ribbon = actions;
            panel.Children.Clear();
            panel.Children.Add(page);
            // An offset of 0 needs no restore. Otherwise restoring waits until the Loaded
            // priority, once the new page has been laid out.
            if (offset > 0d) {
                ScrollRestore restore = new ScrollRestore { offset = offset, view = this };
                page.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(restore.Restore));
            }
            RibbonActionsHub.Changed();
            // The `is ... or ...` pattern binds tighter than &&, so this reads as not interrupted
            // and (queued or running).
            bool running = !status.Interrupted && job.State is Studio.Core.Storage.JobState.Queued or Studio.Core.Storage.JobState.Running;
            // Starts a one-second, background-priority timer on the owner's dispatcher once. While
            // the job keeps running, later refreshes leave the existing timer alone.
            if (running && live == null) {
                live = new System.Windows.Threading.DispatcherTimer(System.TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background, Tick, owner.Dispatcher);
                live.Start();
                return;
            }
            // Once the job stops running, the timer is stopped and dropped, so no polling goes on
            // for a finished job.
            if (!running && live != null) {
                live.Stop();
                live = null;
            }
        }
        internal void RefreshNow() {
            Refresh(true);
        }
        /// <summary>
        /// When the panel is no longer loaded, for example after its tab is closed, the timer is
        /// stopped and cleared. Otherwise it does a non-forced refresh that redraws only on change.
        /// </summary>
        internal void Tick(object? sender, System.EventArgs e) {
            if (!panel.IsLoaded) {
                live?.Stop();
                live = null;
                return;
            }
            Refresh(false);
        }
        /// <summary>
        /// Forces a redraw on load. Because Tick cleared live on unload, this also starts polling
        /// again if the job is still running.
        /// </summary>
        internal void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
            Refresh(true);
        }
    }
    /// <summary>Lets the layout run before restoring the scroll, or the list isn't tall enough to go back.</summary>
    private sealed class ScrollRestore {
        public double offset;
        public ProcessingJobView view;
        internal void Restore() {
            // Looks up the scroll viewer again, because the page holding the old one was replaced.
            MainWindow.FindScroll(view.panel)?.ScrollToVerticalOffset(offset);
        }
    }
    /// <summary>Holds a processing job's page and the actions on it.</summary>
    private sealed class ProcessingJobCard {
        public Studio.Core.Storage.ProcessingJobRecord job;
        public MainWindow owner;
        public System.Action refresh;
        public string path;
        public System.Collections.Generic.IReadOnlyList<Studio.Core.Storage.ProcessingItemRecord> items;
        public Studio.Core.Storage.ProcessingRunRecord? run;
        public System.Collections.Generic.List<string> times;
        public System.Windows.Controls.StackPanel side;
        public System.Action? resumeAction;
        public System.Action? pauseAction;
        public System.Action? stopAction;
        internal bool IsThisJob(Studio.Processing.JobStatus j) {
            return j.Job.Id == job.Id;
        }
        /// <summary>
        /// Shows an error only for file, invalid-operation, permission and SQLite exceptions, and
        /// lets others propagate. After a handled error or a success, both the jobs list and this
        /// page are refreshed.
        /// </summary>
        internal void Act(System.Action action) {
            try {
                action();
            } catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.InvalidOperationException || ex is System.UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException) {
                owner.ShowError("That didn't work.", ex);
            }
            owner.RefreshJobs();
            refresh();
        }
        internal void Resume() {
            // ??= builds the delegate on the first call and reuses it after that. The same holds
            // for Pause and Stop.
            Act(resumeAction ??= ResumeJob);
        }
        internal void ResumeJob() {
            Studio.Processing.BackgroundJobs.Resume(path, job.Id);
        }
        internal void Pause() {
            Act(pauseAction ??= PauseJob);
        }
        internal void PauseJob() {
            Studio.Processing.BackgroundJobs.Pause(path, job.Id);
        }
        internal void Stop() {
            // Any answer other than the primary "Stop it" button, including closing the dialog,
            // leaves the job running.
            if (IdDialog.Show(owner, IdDialogKind.Question, "Stop " + job.Name + "?", "It stops after the file it's on, and the documents it saved are taken back out. The files it was reading aren't touched.", "Stop it", null, "Keep going", null) != IdDialogChoice.Primary) {
                return;
            }
            Act(stopAction ??= StopJob);
        }
        internal void StopJob() {
            Studio.Processing.BackgroundJobs.Stop(path, job.Id);
        }
        internal void ShowDocuments() {
            owner.ShowJobDocuments(job.Name, items);
        }
        internal void OpenReport() {
            owner.OpenRunReport(run);
        }
        internal void RetryErrors() {
            owner.RetryRunErrors(run, job.Id, job.Name);
        }
        internal void OpenOutputFolder() {
            // Assumes run is set, since the output folder is read from it without a null check.
            owner.OpenInShell(run!.OutputFolder);
        }
        internal void OpenProcess() {
            owner.FromPage(new System.Windows.RoutedEventHandler(owner.Process_Click));
        }
        internal void Forget() {
            // Asks for confirmation first. After forgetting the job, it goes back to the
            // processing sets page, because this job's page no longer applies.
            if (!owner.ConfirmDelete("“" + job.Name + "” from the list", 1)) {
                return;
            }
            Studio.Processing.BackgroundJobs.Forget(path, job.Id);
            owner.ShowPage("ProcessingSets", true);
        }
        internal void ShowHistory() {
            // The count uses the current culture's N0 format, for example "1,234 entries". The
            // entries appear one per line, in the order held in times.
            IdDialog.Show(owner, IdDialogKind.Information, "History of “" + job.Name + "”", $"{times.Count:N0} entries, oldest first.", "OK", null, null, string.Join(System.Environment.NewLine, times));
        }
        internal void AddHeading(string title) {
            // The top margin is 18 except for the first child, so the first heading sits flush
            // with the top of the side panel.
            side.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Studio.App.Pages.Ui.Brush("TextStrong"), FontSize = 13.5, Margin = new System.Windows.Thickness(0d, side.Children.Count == 0 ? 0d : 18d, 0d, 8d) });
        }
        /// <summary>
        /// A null act gives a disabled button that uses the secondary style even when primary is
        /// requested. Its tooltip is why when one is given, and tip otherwise.
        /// </summary>
        internal void AddButton(string label, System.Action? act, string tip, bool primary = false, string? why = null) {
            System.Windows.Controls.Button button = new System.Windows.Controls.Button {
                Content = label,
                Style = (System.Windows.Style)owner.FindResource(primary && act != null ? "PrimaryButton" : "SecondaryButton"),
                Height = 32d,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0d, 0d, 0d, 6d),
                IsEnabled = act != null,
                ToolTip = act == null && why != null ? why : tip
            };
            // Without this, a disabled button would show no tooltip, and the why text would never
            // be seen.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(button, true);
            System.Windows.Automation.AutomationProperties.SetName(button, label);
            if (act != null) {
                button.Click += (_, _) => act();
            }
            side.Children.Add(button);
        }
        internal void AddLink(string label, System.Action? act, string tip) {
            // Unlike AddButton, a link with no action is left out entirely rather than shown
            // disabled.
            if (act == null) {
                return;
            }
            System.Windows.Controls.Button link = Studio.App.Pages.Ui.Link(label, act, tip);
            link.Margin = new System.Windows.Thickness(0d, 2d, 0d, 6d);
            System.Windows.Automation.AutomationProperties.SetName(link, label);
            side.Children.Add(link);
        }
        internal void AddNote(string text) {
            side.Children.Add(new System.Windows.Controls.TextBlock { Text = text, Foreground = Studio.App.Pages.Ui.Muted, FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0d, 0d, 0d, 2d) });
        }
    }
    /// <summary>Runs a button's action when it is clicked.</summary>
    private sealed class ClickAction {
        public System.Action? act;
        internal void OnClick(object sender, System.Windows.RoutedEventArgs e) {
            // act must be set before the button can be clicked.
            act!();
        }
    }
    /// <summary>Shares the job being shown and where it sits in the list with the step to the next one.</summary>
    private sealed class JobNavigator {
        public MainWindow owner;
        public System.Collections.Generic.IReadOnlyList<Studio.Processing.JobStatus> all;
        public int index;
        internal void Open(Studio.Processing.JobStatus s) {
            // The tab is keyed by the job id written with the invariant culture, so the key does
            // not depend on the user's number format.
            owner.ShowItem(s.Job.Name, owner.ProcessingJobPage(s.Job.Id), s.Job.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// No bounds check: this should be offered only when index is above 0, and Next only when
        /// index + 1 is inside all.
        /// </summary>
        internal void Previous() {
            Open(all[index - 1]);
        }
        internal void Next() {
            Open(all[index + 1]);
        }
    }
    /// <summary>Refills the list when it comes back on screen.</summary>
    private sealed class ProfilesHost {
        public System.Windows.Controls.ContentControl host;
        public MainWindow owner;
        internal void Refill() {
            host.Content = owner.ProcessingProfilesList();
        }
        internal void OnVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            // Refills only when the host becomes visible, not when it is hidden.
            if (e.NewValue is true) {
                Refill();
            }
        }
    }
    /// <summary>Builds one row's buttons, each carrying what it was built for.</summary>
    private sealed class ProfileRow {
        public MainWindow owner;
        public string name;
        public System.Windows.Controls.StackPanel links;
        internal void Open() {
            owner.OpenProcessingProfile(name);
        }
        internal void AddLink(System.Windows.Controls.Button b) {
            b.Margin = new System.Windows.Thickness(12d, 0d, 0d, 0d);
            links.Children.Add(b);
        }
        internal void Copy() {
            owner.CopyProcessingProfile(name);
        }
        internal void MakeDefault() {
            // Refreshes the list after setting the default, so the row marked as default changes
            // right away.
            Studio.Processing.ProcessingProfiles.SetDefault(name);
            owner.RefreshProfilesList();
        }
        internal void Delete() {
            owner.DeleteProcessingProfile(name);
        }
    }
    /// <summary>The processing profile editor's controls, reading them back into a profile and saving it.</summary>
    private sealed class ProfileEditor {
        public Studio.Processing.ProcessingProfile p;
        public System.Windows.Controls.TextBox nameBox;
        public System.Windows.Controls.TextBox descriptionBox;
        public System.Windows.Controls.TextBox prefix;
        public System.Windows.Controls.ComboBox digits;
        public System.Windows.Controls.RadioButton suffix;
        public System.Windows.Controls.TextBox separator;
        public System.Windows.Controls.ComboBox suffixDigits;
        public System.Windows.Controls.CheckBox deNist;
        public System.Windows.Controls.RadioButton whole;
        public System.Windows.Controls.TextBox only;
        public System.Windows.Controls.TextBox exclude;
        public System.Windows.Controls.ComboBox zone;
        public System.Windows.Controls.CheckBox ocr;
        public System.Windows.Controls.ComboBox language;
        public System.Windows.Controls.CheckBox inline;
        public System.Windows.Controls.ComboBox depth;
        public System.Windows.Controls.CheckBox archives;
        public System.Windows.Controls.CheckBox embedded;
        public System.Windows.Controls.CheckBox pictures;
        public System.Windows.Controls.CheckBox bcc;
        public System.Windows.Controls.CheckBox earlier;
        public System.Windows.Controls.RadioButton dCustodian;
        public System.Windows.Controls.RadioButton dNone;
        public System.Windows.Controls.CheckBox fill;
        public System.Windows.Controls.CheckBox perCustodian;
        public System.Windows.Controls.CheckBox keepFolders;
        public System.Windows.Controls.TextBlock example;
        public System.Windows.Controls.StackPanel suffixRow;
        public System.Windows.Controls.TextBlock problems;
        public string? currentName;
        public MainWindow owner;
        public System.Windows.Controls.TextChangedEventHandler textChanged;
        public System.Windows.Controls.SelectionChangedEventHandler selectionChanged;
        internal bool IsZone(System.TimeZoneInfo z) {
            return z.Id == p.TimeZone;
        }
        /// <summary>
        /// Matches the OCR language code without regard to case, so "ENG" matches a profile that
        /// stores "eng".
        /// </summary>
        internal bool IsLanguage((string Code, string Name) l) {
            return l.Code.Equals(p.OcrLanguage, System.StringComparison.OrdinalIgnoreCase);
        }
        internal bool IsLanguageCode((string Code, string Name) l) {
            return l.Code.Equals(p.OcrLanguage, System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds a new profile from the controls on each call and leaves p untouched. Empty
        /// selections fall back to 7 ID digits, 4 suffix digits, RecentCount depth, "UTC" and an
        /// empty language. The combo items must be boxed ints for the casts to succeed.
        /// </summary>
        internal Studio.Processing.ProcessingProfile Read() {
            Studio.Processing.ProcessingProfile b = new Studio.Processing.ProcessingProfile { Name = nameBox.Text.Trim(), Description = descriptionBox.Text.Trim(), DocIdPrefix = prefix.Text.Trim() };
            b.DocIdDigits = (int)(digits.SelectedItem ?? 7);
            // The suffix radio chooses parent-plus-suffix numbering. Anything else gives
            // attachments the next number in sequence.
            b.AttachmentNumbers = suffix.IsChecked == true ? Studio.Processing.AttachmentNumbering.ParentSuffix : Studio.Processing.AttachmentNumbering.NextNumber;
            b.SuffixSeparator = separator.Text;
            b.SuffixDigits = (int)(suffixDigits.SelectedItem ?? 4);
            b.DeNist = deNist.IsChecked == true;
            b.KeepFamiliesWhole = whole.IsChecked == true;
            b.OnlyTypes = MainWindow.ExtensionList(only.Text);
            b.ExcludeTypes = MainWindow.ExtensionList(exclude.Text);
            b.TimeZone = (zone.SelectedItem as System.TimeZoneInfo)?.Id ?? "UTC";
            b.Ocr = ocr.IsChecked == true;
            b.OcrLanguage = (language.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
            // The box is inverted: checked means inline images are kept, so SkipInlineImages is
            // its negation.
            b.SkipInlineImages = inline.IsChecked != true;
            b.MaxDepth = (int)(depth.SelectedItem ?? RecentCount);
            b.OpenArchives = archives.IsChecked == true;
            b.ExtractEmbeddedFiles = embedded.IsChecked == true;
            b.ExtractEmbeddedPictures = pictures.IsChecked == true;
            b.DedupeIncludeBcc = bcc.IsChecked == true;
            b.DedupeAgainstWorkspace = earlier.IsChecked == true;
            // The custodian radio is checked first, then none. If neither is checked, the scope is
            // Global.
            if (dCustodian.IsChecked == true) {
                b.Dedupe = Studio.Processing.DedupeScope.Custodian;
            } else {
                b.Dedupe = dNone.IsChecked == true ? Studio.Processing.DedupeScope.None : Studio.Processing.DedupeScope.Global;
            }
            b.FillDuplicateFields = fill.IsChecked == true;
            b.FolderPerCustodian = perCustodian.IsChecked == true;
            b.KeepSourceFolders = keepFolders.IsChecked == true;
            return b;
        }
        internal void UpdateExample() {
            Studio.Processing.ProcessingProfile a = Read();
            // Builds a zero format string whose length is the digit count clamped to 1 to 12. For
            // example, prefix "ABC" with 7 digits gives "ABC0000001", and 0 digits clamps to 1 and
            // gives "ABC1".
            string b = a.DocIdPrefix + 1.ToString(new string('0', System.Math.Clamp(a.DocIdDigits, 1, 12)), System.Globalization.CultureInfo.InvariantCulture);
            // With parent-suffix numbering, separator "." and 4 suffix digits, the attachment is
            // "ABC0000001.0001" (suffix digits are clamped to 1 to 6). Otherwise it is the next
            // number, "ABC0000002".
            string c = a.AttachmentNumbers == Studio.Processing.AttachmentNumbering.ParentSuffix ? b + a.SuffixSeparator + 1.ToString(new string('0', System.Math.Clamp(a.SuffixDigits, 1, 6)), System.Globalization.CultureInfo.InvariantCulture) : a.DocIdPrefix + 2.ToString(new string('0', System.Math.Clamp(a.DocIdDigits, 1, 12)), System.Globalization.CultureInfo.InvariantCulture);
            example.Text = b + " (an email), " + c + " (its attachment)";
            // Disables the suffix row and the language list when their settings can't apply, as
            // part of the same read that draws the example.
            suffixRow.IsEnabled = a.AttachmentNumbers == Studio.Processing.AttachmentNumbering.ParentSuffix;
            language.IsEnabled = a.Ocr;
        }
        internal void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            UpdateExample();
        }
        internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateExample();
        }
        /// <summary>
        /// Validation problems are joined with spaces and shown, and the save stops. Listed save
        /// exceptions show their message in the same place.
        /// </summary>
        internal void Save() {
            Studio.Processing.ProcessingProfile a = Read();
            System.Collections.Generic.List<string>? b = a.Problems();
            if (b != null && b.Count > 0) {
                problems.Text = string.Join(" ", b);
                problems.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            try {
                Studio.Processing.ProcessingProfiles.Save(a, currentName);
            } catch (System.Exception d) when (d is System.InvalidOperationException || d is System.IO.IOException || d is System.UnauthorizedAccessException) {
                problems.Text = d.Message;
                problems.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            problems.Visibility = System.Windows.Visibility.Collapsed;
            // Remembers the saved name, so later saves and MakeDefault go by the name as it is
            // now.
            currentName = a.Name;
            TabInfo? c = owner.ActiveTab?.Tag as TabInfo;
            // Only an item tab on the profiles page is renamed, so its id and title follow a
            // changed name.
            if (c != null && c.IsItem && c.PageKey == "ProcessingProfiles") {
                c.Id = a.Name;
                owner.SetTabTitle(owner.ActiveTab!, a.Name);
            }
            owner.RefreshProfilesList();
            owner.StatusText.Text = "Saved " + a.Name + ".";
        }
        internal void Close() {
            owner.ShowPage("ProcessingProfiles", false);
        }
        internal void Duplicate() {
            Studio.Processing.ProcessingProfile a = Read();
            // Copies what is in the controls, unsaved edits included. For example, "Plain" becomes
            // a free name based on "Plain copy", and an empty name gives one based on "Profile
            // copy".
            a.Name = Studio.Processing.ProcessingProfiles.FreeName((a.Name.Length > 0 ? a.Name : "Profile") + " copy");
            owner.ShowItem("New processing profile", owner.ProcessingProfileEditor(a, null), null);
        }
        internal void MakeDefault() {
            // The default is set by the saved name, so a profile that has never been saved here
            // can't be made the default.
            if (currentName == null) {
                problems.Text = "Save the profile first.";
                problems.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            Studio.Processing.ProcessingProfiles.SetDefault(currentName);
            owner.RefreshProfilesList();
            owner.StatusText.Text = "New jobs now start from " + currentName + ".";
        }
    }
    /// <summary>Shares the host and its ribbon with the hub's provider and the page's live refresh.</summary>
    private sealed partial class ProcessingJobHost {
        /// <summary>
        /// Nullable, unlike ProcessingJobView's ribbon, so the host can hold no action list at all.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<RibbonAction>? ribbon;
        public MainWindow owner;
        public long id;
        public RibbonActionsPanel panel;
        public System.Windows.Threading.DispatcherTimer? live;
    }
}
