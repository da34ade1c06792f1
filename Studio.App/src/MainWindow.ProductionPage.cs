/*
 * Builds a production set's page inside the main window and runs its production in the background.
 * FillProductionPanel draws the page through BuildProductionPage and rebuilds it every second
 * while RunningFor reports a running production. The side panel and the sources table turn each
 * step into a button or link, and show a disabled one with its reason instead of hiding it.
 * RunProduction opens its own Project on the workspace's file, reports progress into the shared
 * RunningProduction record, and removes its key from Producing when it ends. It then saves the
 * outcome onto the set through ItemStore and reopens the set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Chat;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Imaging.Production;
using Studio.Qc.Received;

namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    /// <summary>Fill a production set's page into the panel, and keep it current while the set
    /// is producing. The returned function gives the ribbon actions of the page last built.</summary>
    private Func<IReadOnlyList<RibbonAction>> FillProductionPanel(long id, RibbonActionsPanel panel)
    {
        // Each Build replaces this, and the returned closure reads it on every call, so callers
        // always get the actions of the page built last.
        IReadOnlyList<RibbonAction> ribbon = [];
        // Null means no timer is running; Build checks this so repeated rebuilds never start a
        // second timer.
        DispatcherTimer? live = null;
        void Build()
        {
            // With no workspace open, nothing is built and the panel keeps whatever it showed.
            if (_project == null) return;
            var repo = new ItemStore(_project);
            var item = repo.Get(id);
            // A set that no longer exists empties the panel and leaves the ribbon actions as they
            // were.
            if (item == null) { panel.Children.Clear(); return; }
            var running = RunningFor(item);
            // The flag tells the page whether a production is running, which changes the buttons
            // it offers.
            var (page, built) = BuildProductionPage(item, running != null);
            ribbon = built;
            panel.Children.Clear();
            panel.Children.Add(page);
            // Tells the ribbon that the actions may have changed, so it asks for them again.
            RibbonActionsHub.Changed();
            // The page's buttons change with the state; rebuild while it runs.
            if (running != null && live == null)
            {
                // Ticks once a second at Background priority on the window's dispatcher, so
                // rebuilds give way to input and rendering.
                live = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
                {
                    // The lookup uses a bare SetItem made from the id, not a store read, so a tick
                    // does not touch the workspace just to check.
                    if (!panel.IsLoaded || _project == null
                        || RunningFor(new SetItem { Id = id, Kind = SetKinds.ProductionSet.Key, Name = "" }) == null)
                    {
                        // The timer stops when the panel leaves the screen, the workspace closes
                        // or the production ends. One last Build, done only while the panel is
                        // still shown, draws the finished state.
                        live?.Stop();
                        live = null;
                        if (panel.IsLoaded) Build();
                        return;
                    }
                    Build();
                }, Dispatcher);
                live.Start();
            }
        }
        // The first build. If a production is running, it also starts the timer.
        Build();
        // A timer stopped when the panel left the screen is started again, by a rebuild, when it
        // comes back.
        panel.Loaded += (_, _) => { if (live == null) Build(); };
        // A closure rather than a list, because the list is replaced on each rebuild.
        return () => ribbon;
    }

    #region Production from a page — stage, run, reopen, check

    /// <summary>A step button on a side panel; one that can't be taken now stays, switched off, and says why.</summary>
    private Button SideButton(string label, Action? run, string tip, bool primary, string? why)
    {
        // A disabled button says why, not least because "disabled" on its own
        // is indistinguishable from "broken".
        var b = new Button
        {
            Content = label,
            Style = (Style)FindResource(primary && run != null ? "PrimaryButton" : "SecondaryButton"),
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
            IsEnabled = run != null,
            ToolTip = run == null && why != null ? why : tip,
        };
        // WPF hides tooltips on disabled controls by default; without this, the reason set in
        // ToolTip would never show.
        ToolTipService.SetShowOnDisabled(b, true);
        // Screen readers get the label as the button's name.
        AutomationProperties.SetName(b, label);
        // Only an enabled button gets a click handler. A null run also falls back to the secondary
        // style above, so an unavailable primary step does not look like the main action.
        if (run != null) b.Click += (_, _) => run();
        return b;
    }

    /// <summary>The page's side: what can be done with the set now, with a disabled button saying
    /// why it is off.</summary>
    private StackPanel ProductionSidePanel(SetItem item)
    {
        var kind = SetKinds.ProductionSet;
        var store = new ItemStore(_project!);
        var r = RunningFor(item);
        var running = r != null;
        // OutputFolderFor may give null or blank. The folder link's tooltip and OpenFolder then
        // get "", while the viewer below still gets pf as it is.
        var pf = OutputFolderFor(item);
        var folder = string.IsNullOrWhiteSpace(pf) ? "" : pf;

        // The first reason that applies wins: a running production, then the first thing to fix
        // before producing. Null means Produce can be used.
        string? producible = running ? "A production is already running."
            : ProductionProblems(item).FirstOrDefault();

        var side = new StackPanel();
        // Section heading. The first one has no top gap and later ones get 18.
        void Part(string title) => side.Children.Add(new TextBlock { Text = title,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), FontSize = 13.5,
            Margin = new Thickness(0, side.Children.Count == 0 ? 0 : 18, 0, 8) });
        // Unlike Link, Do always adds its button and shows it disabled when run is null.
        void Do(string label, Action? run, string tip, bool primary = false, string? why = null) =>
            side.Children.Add(SideButton(label, run, tip, primary, why));
        void Link(string label, Action? run, string tip)
        {
            // A link without an action is left out, not shown disabled.
            if (run == null) return;
            var b = Ui.Link(label, run, tip);
            b.Margin = new Thickness(0, 2, 0, 6);
            side.Children.Add(b);
        }

        Part("Assemble");
        // Enabled only when producible is null. Otherwise the reason worked out above becomes the
        // disabled button's tooltip.
        Do("Produce", producible == null ? () => StageProduction(item) : (Action?)null,
            "Make what this set describes: the images, the files, the load files.",
            primary: true, why: producible);
        // The "staged" flag picks the button. "Yes" offers to unstage, which clears staged and
        // status, saves with the history note "Unstaged" and redraws the set. Any other value
        // offers StartProduction.
        if (item.Get("staged") != "Yes")
            Do("Produce it", () => StartProduction(item),
                "Produce this set now — its settings are locked and it writes its output.");
        else
            Do("Don't produce this", () => { store.Save(item.With("staged", "No").With("status", ""), "Unstaged"); ReopenKindItem(kind, item.Id); },
                "Take it out of the production it would have joined");
        // Deleting takes the place of Stop. Its button has no action and no reason, so its tip is
        // what shows.
        if (r?.Deleting == true)
            Do("Deleting…", null, "The folder is going, in the background. Open, Check, and Produce are off until it's gone — the numbers on this page still describe it.");
        else if (running)
        {
            // Cancels through the run's token and sets the step to "Stopping" at once, so the page
            // shows it before the worker reacts. r is not null here because running is true.
            Do("Stop", () => { r!.Cancel.Cancel(); r.Step = "Stopping"; },
               "Stops this production and closes the file it was writing.");
        }
        // The "After" steps appear only once a production has finished with produced set to "Yes".
        if (item.Get("produced") == "Yes")
        {
            Part("After");
            Do("Produce it again", () => ReopenProduction(item),
                "Produce this set again, after changing its settings");
            Do("Run checks", () => CheckProduction(item, false),
               "Check the last production again");
        }
        // Preview is offered in every state, including while a production runs.
        Do("Preview", () => PreviewProductionPage(item),
           "See what a set's pages, in order, look like — exactly as Produce will make them");
        if (item.Get("produced") == "Yes")
        {
            Do("Show where it went", () => ShowProductionDocuments(item),
                "Open the documents the last production wrote");
            // Opens modally over this window with the set's name and its output folder.
            Do("Preview the last one", () =>
                    new ProductionViewerWindow(item.Name, pf) { Owner = this }.ShowDialog(),
                "Open this case's actual produced images in the Viewer");
            // The action is never null, so this link is always added. The tooltip shows the
            // folder, which is empty when none is known.
            Link("Open the folder", () => OpenFolder(folder), "Open where this set writes: " + folder);
            Do("View log", () => OpenProductionLog(item), "Open the last production's log");
            Do("Package…", () => FromPage(Package_Click), "Package this production");
        }
        Do("Add a data source", () => AddProductionSource(item), "Add another group of documents.");
        Do("Edit…", () => OpenKindItem(kind, item, true), "Change this set");
        // The copy is made in the store first. Then the list page is shown and the copy is opened
        // there.
        Do("Duplicate", () =>
                {
                    var copy = store.Copy(item);
                    ShowPage(kind.Page, true);            // re-enter the config page
                    OpenKindItem(kind, copy, false);      // open the copy for editing
                },
                "Make another production with these settings");
        // Nothing is removed unless the user confirms one item. After deleting, the list page is
        // shown again because this set's page is gone.
        Do("Delete…", () =>
                   {
                       if (!ConfirmDelete($"“{item.Name}”", 1)) return;
                       store.Delete(item.Id);
                       ShowPage(kind.Page, true);
                   },
                "Remove this set. What it wrote stays on disk.");
        // Shows the set's full change history from the store under the set's name.
        Do("History…", () => ShowHistory(item.Name, store.History(item.Id)), "Every change to this set");
        return side;
    }

    /// <summary>Open the production set before or after this one in the list.</summary>
    private (Action? previous, Action? next) ProductionNeighbours(IReadOnlyList<SetItem> all, int index)
    {
        // Each closure exists only when there is a neighbour. Index 0 has no previous, the last
        // index has no next, and a one-item list has neither.
        Action? previous = index > 0 ? () => OpenKindItem(SetKinds.ProductionSet, all[index - 1], false) : null;
        Action? next = index < all.Count - 1 ? () => OpenKindItem(SetKinds.ProductionSet, all[index + 1], false) : null;
        return (previous, next);
    }

    /// <summary>The set's data sources as a table, one row each with its actions, and the ribbon
    /// action that adds another.</summary>
    private (Grid table, Func<IReadOnlyList<RibbonAction>> ribbon) ProductionSourcesTable(
        SetItem item, IReadOnlyList<ProductionSource> sources, double[] widths, bool locked)
    {
        // One column per width. Source text goes in column 0 and the row's links go in the last
        // column.
        var table = new Grid();
        foreach (var width in widths)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        // Shared by Cell and Line, so both place elements in the current row. It is moved on
        // before each source row.
        int row = 0;
        void Cell(UIElement e, int col, bool header = false)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            if (e is FrameworkElement fe)
            {
                // Header cells get 6 of vertical padding and body cells 9.
                fe.Margin = new Thickness(8, header ? 6 : 9, 8, header ? 6 : 9);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            table.Children.Add(e);
        }
        void Line(bool header)
        {
            // Draws the row's background and bottom rule across every column. It is added before
            // the row's cells, so it sits beneath them.
            var line = new Border
            {
                Background = header ? Ui.Brush("Canvas") : Brushes.Transparent,
                BorderBrush = Ui.Brush("LineLight"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(line, row);
            Grid.SetColumnSpan(line, widths.Length);
            table.Children.Add(line);
        }

        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Line(true);
        Cell(new TextBlock { Text = "Data source", FontWeight = FontWeights.SemiBold }, 0, header: true);
        for (int i = 0; i < sources.Count; i++)
        {
            // A for loop shares one variable across iterations, so each row copies its index to
            // keep its links pointing at their own row.
            int at = i;
            var s = sources[i];
            row++;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Line(false);
            Cell(new TextBlock { Text = s.ToString(), TextWrapping = TextWrapping.Wrap }, 0);
            var actions = new WrapPanel();
            actions.Children.Add(Ui.Link("Change…", () => ChangeProductionSource(item, at), "Change this data source"));
            actions.Children.Add(Ui.Link("Up", () => MoveProductionSource(item, at, -1), "Move this data source up"));
            actions.Children.Add(Ui.Link("Down", () => MoveProductionSource(item, at, 1), "Move this data source down"));
            actions.Children.Add(Ui.Link("Documents", () => ShowSourceDocuments(s), "Show this data source's documents"));
            actions.Children.Add(Ui.Link("Remove", () => RemoveProductionSource(item, at), "Remove this data source"));
            // The links always go in the last column. With a single width, they share column 0
            // with the source text.
            Cell(actions, widths.Length - 1);
        }

        // Built when asked. The tooltip gives the reason from SourcesLockedBecause if there is
        // one, and the action is null when locked is true.
        Func<IReadOnlyList<RibbonAction>> ribbon = () =>
            [new RibbonAction("Data sources", "Add a data source", "",
                SourcesLockedBecause(item) ?? "Add another group of documents.",
                locked ? null : () => AddProductionSource(item), true, null)];
        return (table, ribbon);
    }

    /// <summary>The set's settings, tab by tab, read-only, and its history.</summary>
    private List<(string title, Func<UIElement> build)> ProductionSettingsTabs(SetItem item, IReadOnlyList<SetItem> all)
    {
        var kind = SetKinds.ProductionSet;
        // A blank or whitespace-only setting shows as "-".
        string Value(SetFieldDef f)
        {
            var value = ProdSetting(item, f.Key);
            return value.Trim().Length != 0 ? value : "-";
        }
        UIElement Tab(string tab)
        {
            var rows = new List<(string, UIElement)>();
            // The set's name appears only on the "Basic" tab, ahead of its fields.
            if (tab == "Basic")
                rows.Add(("Name", ValueText(item.Name)));
            // Fields ending in "_dir" get no row of their own; their value is folded into the
            // matching sort field below.
            foreach (var field in kind.Fields.Where(f => f.Tab == tab && !f.Key.EndsWith("_dir", StringComparison.Ordinal)))
            {
                var value = Value(field);
                // With no output folder set, the computed one is shown and marked as beside the
                // workspace.
                if (field.Key == "output_folder" && value == "-")
                {
                    var output = OutputFolderFor(item);
                    value = output != null ? output + "  (beside the workspace)" : "-";
                }
                // For example, sort1 "Date" with sort1_dir "Descending" reads "Date, Z to A". Any
                // other direction reads "A to Z".
                if (field.Key.StartsWith("sort", StringComparison.Ordinal) && value != "-")
                    value += ProdSetting(item, field.Key + "_dir") == "Descending" ? ", Z to A" : ", A to Z";
                // For a numbering that counts up and continues, shows where the next production
                // would start, given every set in the list.
                if (field.Key == "continue" && value == "Yes" && CountsUp(item))
                    value = "Yes: the next one starts at " + NumberAt(item, StartFor(all, item));
                rows.Add((field.Label.Trim(), ValueText(value)));
            }
            // Fixed text, not a stored setting.
            if (tab == "Sorting")
                rows.Add(("Families", ValueText("Always kept together")));
            // A tab with more than five rows passes 2 to Ui.Pairs instead of 1.
            return Ui.Pairs(rows, rows.Count > 5 ? 2 : 1, 170);
        }

        // Tabs follow the order in which each tab name first appears among the fields. Each tab is
        // built only when its function is called.
        var tabs = kind.Fields.Select(f => f.Tab).Distinct()
            .Select(t => (t, new Func<UIElement>(() => Tab(t)))).ToList();
        // History always comes last and is read from the store each time the tab is built.
        tabs.Add(("History", new Func<UIElement>(() =>
        {
            var history = new ItemStore(_project!).History(item.Id);
            var list = new StackPanel();
            // The store's list is reversed so its last entries come first, and at most 30 are
            // shown.
            foreach (var h in Enumerable.Reverse(history).Take(30))
            {
                var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                var when = new TextBlock { Text = When(h.When), Foreground = Ui.Muted, Width = 190 };
                DockPanel.SetDock(when, Dock.Left);
                line.Children.Add(when);
                line.Children.Add(new TextBlock { Text = h.What, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap });
                list.Children.Add(line);
            }
            // An empty history gets a line saying so rather than a blank tab.
            if (history.Count == 0)
                list.Children.Add(new TextBlock { Text = "Nothing yet.", Foreground = Ui.Muted });
            return list;
        })));
        return tabs;
    }

    /// <summary>Run a production in the background, on its own connection to the workspace, and
    /// record on the set what it did once it finishes.</summary>
    private void RunProduction(SetItem item, string key, RunningProduction running, string output, string volume)
    {
        // With no workspace open, nothing runs and nothing is recorded.
        if (_project == null) return;
        // Kept so the worker can open its own connection and the finish can check that the same
        // workspace is still open.
        var path = _project.FilePath;
        // Progress captures the UI's synchronization context when it is made, so these fields are
        // written on the UI thread, where the page reads them.
        var progress = new Progress<(long done, long total, string step)>(p =>
        {
            running.Done = p.done; running.Total = p.total; running.Step = p.step;
        });
        async Task Run()
        {
            ProductionResult? result = null;
            Exception? ex = null;
            try
            {
                // The production runs on a thread-pool thread and never uses the UI's Project.
                result = await Task.Run(() =>
                {
                    using var p = Project.Open(path);
                    // Re-reads the set on the worker's connection so the latest saved settings are
                    // used. If it is not found, the item passed in is used.
                    var it = new ItemStore(p).Get(item.Id) ?? item;
                    var plan = PlanFor(p, it, output, volume);
                    return ProductionRun.Run(p, plan, progress, running.Cancel.Token);
                });
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
            {
                // Only these exception types are turned into a "Didn't finish" result. Others
                // leave Run without recording anything.
                ex = error;
            }
            finally
            {
                // No longer running: the column stops offering Stop.
                Producing.Remove(key);
            }

            // If the workspace was closed or another one opened during the run, nothing is saved.
            // The paths are compared without regard to case.
            if (_project == null || !string.Equals(_project.FilePath, path, StringComparison.OrdinalIgnoreCase)) return;
            var innerStore = new ItemStore(_project);
            // Re-read so that changes saved during the run are kept when the outcome is added on
            // top.
            var inner = innerStore.Get(item.Id) ?? item;
            if (ex != null || result == null)
            {
                // last_run uses the round-trip "O" format with the invariant culture, so it parses
                // back exactly.
                innerStore.Save(inner.With("status", "Didn't finish").With("message", ex?.Message ?? "").With("last_run", DateTime.Now.ToString("O", CultureInfo.InvariantCulture)), "Producing stopped with a problem");
                // A missing result with no exception still gets an error to show.
                ShowError("The production didn't finish.", ex ?? new InvalidOperationException("Unknown problem."));
            }
            else
            {
                int errors = result.Errors.Count;
                var notes = new List<string>(result.Notes);
                // Inserting each one at the front reverses their order. BySource A:10 then B:5
                // gives notes that start "B: 5 documents. A: 10 documents.".
                foreach (var (source, count) in result.BySource)
                    notes.Insert(0, $"{source}: {count:N0} documents.");
                // A missing write_back counts as yes. Only the exact value "No" turns it off, and
                // so does a cancelled run or zero documents.
                var writtenBack = !result.Cancelled && ProdSetting(inner, "write_back") != "No" && result.Documents > 0;
                // Display counts use the current culture's group separators. image_bytes and
                // error_count stay plain invariant digits so they can be read back as numbers. A
                // stopped run sets produced to "No" and clears produced_on, even if an earlier run
                // had produced.
                var saved = inner
                    .With("status", result.Cancelled ? "Stopped" : errors > 0 ? "Produced with problems" : "Produced")
                    .With("produced", result.Cancelled ? "No" : "Yes")
                    .With("written_back", writtenBack ? "Yes" : "No")
                    .With("doc_count", result.Documents.ToString("N0", CultureInfo.CurrentCulture))
                    .With("image_count", result.Images.ToString("N0", CultureInfo.CurrentCulture))
                    .With("native_count", result.Natives.ToString("N0", CultureInfo.CurrentCulture))
                    .With("placeholder_count", result.Placeholders.ToString("N0", CultureInfo.CurrentCulture))
                    .With("redacted_count", result.Redacted.ToString("N0", CultureInfo.CurrentCulture))
                    .With("with_images", result.WithImages.ToString("N0", CultureInfo.CurrentCulture))
                    .With("image_bytes", result.ImageBytes.ToString(CultureInfo.InvariantCulture))
                    .With("log_file", result.LogFile)
                    .With("summary_file", result.SummaryFile)
                    .With("produced_on", result.Cancelled ? "" : DateTime.Now.ToString("O", CultureInfo.InvariantCulture))
                    .With("first_number", result.FirstNumber)
                    .With("last_number", result.LastNumber)
                    .With("output_folder", output)
                    .With("error_count", errors.ToString(CultureInfo.InvariantCulture))
                    .With("errors", string.Join("\n", result.Errors))
                    .With("message", string.Join(" ", notes))
                    .With("last_run", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                // The history note reads, for example, "Produced 1,200 documents, X to Y, 3
                // problems". The problems part is left out when there are none.
                innerStore.Save(saved, result.Cancelled ? $"Stopped after {result.Documents:N0} documents" : $"Produced {result.Documents:N0} documents, {result.FirstNumber} to {result.LastNumber}{(errors > 0 ? $", {errors:N0} problems" : "")}");
                StatusText.Text = result.Cancelled ? $"Stopped after {result.Documents:N0} documents." : $"Produced {result.Documents:N0} documents: {result.FirstNumber} to {result.LastNumber}.";
                // A write-back changed the workspace, so it is reloaded and the status line is
                // kept.
                if (writtenBack)
                    ReloadProject(StatusText.Text);
            }
            // Put the screen and the ribbon on what was just written, however it finished.
            ReopenKindItem(SetKinds.ProductionSet, item.Id);
        }
        // Run starts on the UI thread and resumes there after the await, so everything after the
        // worker finishes touches the UI safely. Its task is not awaited.
        _ = Run();
    }

    /// <summary>The sort keys a production set orders its documents by.</summary>
    private static List<GridSort> ProductionSorts(SetItem item)
    {
        // A value stored on the item wins. Otherwise the production set's default for that key is
        // used.
        string Setting(string key) => item.Values.ContainsKey(key) ? item[key] : SetKinds.ProductionSet.Default(key);
        // Checks sort1 to sort3 in order and skips blank ones. With sort1 blank and sort2 "Date",
        // the result is a single natural sort on Date.
        return Enumerable.Range(1, 3)
            .Where(i => Setting($"sort{i}").Length > 0)
            .Select(i => new GridSort { FieldName = Setting($"sort{i}"), Descending = Setting($"sort{i}_dir") == "Descending", Natural = true })
            .ToList();
    }

    #endregion

    /// <summary>
    /// The first conversation with a matching id, or null if there is none.
    /// </summary>
    private static ChatConversation? FindConversation(Project p, string conversationId) =>
        p.Chat.Conversations().FirstOrDefault(c => c.Id == conversationId);

    /// <summary>What the workspace holds, each counted only when asked.</summary>
    private List<(string what, Func<long> count)> ProjectCounts(Project p)
    {
        // Each count runs only when its function is called, so listing them costs nothing.
        var items = new ItemStore(p);
        // Conversations count as 0 without listing them when the chat holds nothing. Imaging and
        // OCR sets are added together into one figure.
        return new List<(string, Func<long>)>
        {
            ("Documents", () => p.Grid.Count(null, false)),
            ("Conversations", () => p.Chat.Any ? p.Chat.Conversations().Count : 0),
            ("Received productions", () => new ReceivedProductionStore(p).Count),
            ("Transcripts", () => p.Transcripts.All().Count),
            ("Exhibits", () => ExhibitRows().Count()),
            ("Privilege log entries", () => p.PrivilegeLog.Count),
            ("Production sets", () => items.All(SetKinds.ProductionSet.Key).Count),
            ("Trial binders", () => items.All(SetKinds.TrialBinder.Key).Count),
            ("Imaging and OCR sets", () => items.All(SetKinds.ImagingSet.Key).Count + items.All(SetKinds.OcrSet.Key).Count),
            ("Search term reports", () => items.All(SetKinds.SearchTermReport.Key).Count),
        };
    }

    /// <summary>
    /// The first exhibit row with the node's key, or null if there is none.
    /// </summary>
    private ExhibitRow? ExhibitRowFor(ExhibitNode node) =>
        ExhibitRows().FirstOrDefault(r => r.Key == node.Key);

    /// <summary>
    /// Withdrawn entries are never counted, whatever their status.
    /// </summary>
    private static int CountLogEntries(IEnumerable<LogEntry> entries, EntryStatus status) =>
        entries.Count(e => !e.Withdrawn && e.Status == status);

    /// <summary>Links from a document to where it is used: its privilege log entries, the
    /// transcripts that marked it as an exhibit, its conversation and the productions it went out in.</summary>
    private void AddDocumentLinks(Panel links, long row, string conv, IEnumerable<long> logEntryIds,
        IEnumerable<ChatParticipant> people, IEnumerable<SetItem> productions)
    {
        // With no workspace open, no links are added.
        if (_project == null) return;
        // Clicking a link opens the privilege log, clears its filter so the entry can't be hidden,
        // reloads it and selects the entry. This happens only if the active tab then holds the log
        // view.
        foreach (var id in logEntryIds)
            links.Children.Add(Ui.Link($"Privilege log entry {id}", () =>
            {
                ShowPage(PrivilegeLogKey, false);
                if (ActiveTab?.Content is PrivilegeLogView log)
                {
                    log.Only = null;
                    log.Reload();
                    log.Select(id);
                }
            }, "Open this entry in the privilege log"));
        // Only exhibits linked to this document and marked in a transcript get a link, which opens
        // that transcript at the mark.
        foreach (var r in ExhibitRows().Where(x => x.Link?.DocumentId == row && x.MarkedIn != null))
            links.Children.Add(Ui.Link($"Exhibit {r.Key}", () => OpenTranscript(r.MarkedIn!.Id, r.At),
                "Open the transcript where this was marked"));
        // The line names, in the order given by people, those people who take part in the
        // conversation with id conv.
        var c = _project.Chat.Conversations().FirstOrDefault(x => x.Id == conv);
        if (c != null)
            links.Children.Add(new TextBlock
            {
                Text = "Between " + string.Join(", ", people.Where(x => c.Participants.Contains(x.Id)).Select(x => x.Id)),
                Foreground = Ui.Muted,
                TextWrapping = TextWrapping.Wrap,
            });
        // Each click re-reads the set, so it opens in its current state. A set deleted since then
        // leaves just its list page shown.
        foreach (var it in productions)
            links.Children.Add(Ui.Link(it.Name, () =>
            {
                ShowPage(SetKinds.ProductionSet.Page, false);
                var fresh = new ItemStore(_project!).Get(it.Id);
                if (fresh != null) OpenKindItem(SetKinds.ProductionSet, fresh, false);
            }, "Open this production set"));
    }

    /// <summary>Whether anything is producing under the given key prefix.</summary>
    private Func<bool> IsProducingUnder(string prefix) =>
        () => Producing.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
}
