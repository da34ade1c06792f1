/*
 * Turns a job item's stored string values and history into what the job console shows and does.
 * KindJob builds a JobSpec from them: labels, tips, the callbacks behind each button, a state with
 * its step kind, log lines, and builders for the documents, errors and history tabs. JobSteps
 * reads the same values into a list of steps, each with its state and counts. The click handlers
 * below either save through ItemStore and reopen the item, open a tool or window, or start
 * asynchronous work whose task is discarded. CheckJob checks required fields and the things a job
 * refers to, counts the documents it will cover, writes the result to the item's history and
 * reopens the item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using Studio.App.Pages;
using Studio.Core.Sets;

namespace Studio.App;

public partial class MainWindow
{
    #region Doing the work

    /// <summary>
    /// Kinds that IsJobKind rejects get no console. A production gets its own spec and returns
    /// early; every other kind shares the generic spec built after it. Every value is read as a
    /// string, and an empty string means unset.
    /// </summary>
    private JobSpec KindJob(SetKind kind, SetItem item)
    {
        if (!IsJobKind(kind)) return null;

        // The history is read once here and then shared by the Log lines and by the History tab
        // closure, so both show the same snapshot.
        var store = new ItemStore(_project);
        var history = store.History(item.Id);

        // Newest first.
        var log = Enumerable.Reverse(history).Select(h => When(h.When) + "   " + h.What).ToList();

        // A job needs attention when its status mentions "fail" or "error" in any case, or when
        // error_count is set and isn't "0". For example, status "Failed" gives true, error_count
        // "3" gives true, and error_count "0" with status "Done" gives false.
        var status = item["status"];
        var hadErrors = status.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || status.Contains("error", StringComparison.OrdinalIgnoreCase)
            || item["error_count"] is { Length: > 0 } e && e != "0";
        // A set last_run means the job has run at least once, and that locks its settings in the
        // generic spec.
        var locked = item["last_run"].Length > 0;

        // The copy entry is built once and goes last in either spec's More list.
        var copy = new ConsoleItem("Make a copy", () => MakeCopyClick(kind, item), false, "Make a copy of this " + kind.One.ToLowerInvariant() + ".");

        JobSpec job;
        if (kind == SetKinds.ProductionSet)
        {
            // A production's state comes from the staged and produced flags plus any run in
            // progress for it. Only the two exact status strings checked below count as a produced
            // run that needs attention.
            var staged = item.Flag("staged");
            var produced = item.Flag("produced");
            var live = RunningFor(item);
            status = item["status"];
            var needs = status == "Produced with problems" || status == "Didn't finish";

            // Run shows "Stage" until the production is staged and "Produce" after. It is null
            // while a run is live and once the production is produced; ProduceClick re-reads the
            // item to pick staging or producing. Stop exists only while live. State takes the
            // first that holds of live, produced, staged, a "Stopped" status, and otherwise "Not
            // run yet". For example, staged but not produced and not live gives "Staged" with
            // StepState.Running. While live, the log gains the run's step, plus "  ·  1,234 of
            // 5,000" when Total is above zero.
            job = new JobSpec
            {
                RunLabel = staged ? "Produce" : "Stage",
                RunTip = staged
                    ? "Number, image, stamp and export the documents of every data source."
                    : "Lock in which documents go out from every data source, before numbering.",
                Run = live != null ? null : !staged ? () => ProduceClick(item)
                    : !produced ? () => ProduceClick(item) : null,
                Stop = live is { } r ? () => StopProduction(r) : null,
                Check = () => CheckJob(kind, item),
                OpenOutput = OutputFolder(item) is { } folder ? () => OpenFolder(folder) : null,

                ViewOutputLabel = "View production",
                ViewOutputTip = "Look through what was produced: the produced images (with redactions and stamps burned in), natives and text, by production number.",
                ViewOutput = produced && live == null && OutputFolderFor(item) is { } produceFolder
                    ? () => ViewProductionClick(produceFolder) : null,

                More =
            [
                new ConsoleItem("Unstage", staged && !produced && live == null ? () => StageClick(item) : null, false,
                    "Change the data sources and which documents go out."),
                new ConsoleItem("Preview a page", live == null ? () => PreviewClick(item) : null, false,
                    "See a page as it will go out, with its number, stamps and redactions. Uses the selected document when it's in this production."),
                new ConsoleItem("Show everything going out", live == null ? () => ProductionDocumentsClick(item) : null, false,
                    "Show every document this production sends out, from all its data sources, in the document list."),
                new ConsoleItem("Open the production log", produced && item["log_file"] is { Length: > 0 } f && File.Exists(f)
                    ? () => Process.Start(new ProcessStartInfo(item["log_file"]) { UseShellExecute = true }) : null, false,
                    "Open the summary and the log of every document that went out, with its numbers."),
                new ConsoleItem("Package", produced ? () => PackageClick(item) : null, false,
                    "Gather the produced files for delivery."),
                new ConsoleItem("Claw back documents", produced && live == null ? () => ClawBackClick(item) : null, false,
                    "Take back documents in this production that went out by mistake: a replacement volume with the same numbers, the privilege log, and the letter."),
                copy,
            ],

            Locked = staged || produced || live != null,
            State = live != null ? "Producing" : produced ? needs ? "Needs attention" : "Produced" : staged ? "Staged" : item["status"] == "Stopped" ? "Stopped" : "Not run yet",
            StateKind = live != null ? StepState.Running : produced ? needs ? StepState.Failed : StepState.Done : staged ? StepState.Running : StepState.NotStarted,

            Log = live is { } l ? [.. log, l.Step + (l.Total > 0 ? $"  ·  {l.Done:N0} of {l.Total:N0}" : "")] : log,
            Errors = () => JobErrorsTab(item),
            History = () => JobHistoryTab(history),
            Live = live != null,
            };
            // The production spec is complete here; the generic path below never applies to a
            // production.
            return job;
        }

        // These defaults stand for imaging, OCR and any kind the branches below don't match. For
        // those other kinds Run stays null.
        string runLabel = "Run", runTip = "Run it on the job's documents.";
        Action run = null;
        var more = new List<ConsoleItem>();

        // Imaging and OCR pass their tool's click handler, which CreateClick calls with the tool
        // scoped to the job's documents.
        if (kind == SetKinds.ImagingSet || kind == SetKinds.OcrSet)
        {
            run = () => CreateClick(kind, item, kind == SetKinds.ImagingSet
                ? ImageNatives_Click : OcrImages_Click);
        }
        else if (kind == SetKinds.SearchTermReport)
        {
            runLabel = "Run all terms"; runTip = "Count the documents each term hits.";
            // CreateClick sends a search term report straight to RunTermReport over all terms. The
            // tool handler and the terms passed here don't change that path.
            run = () => CreateClick(kind, item, ImageNatives_Click, TermResults(item));
            // Counting only pending terms is enabled when TermResults has at least one entry.
            more.Add(new ConsoleItem("Run pending terms", TermResults(item).Count > 0 ? () => RunTermsClick(item) : null, false,
                "Count only terms that haven't been counted yet."));
        }
        else if (kind == SetKinds.BatchSet)
        {
            runLabel = "Make batches"; runTip = "Split the documents into batches for reviewers.";
            run = () => CreateClick(kind, item, ImageNatives_Click);
            // Purging is enabled only when batch_count is set and isn't "0".
            more.Add(new ConsoleItem("Purge batches", item["batch_count"] is { Length: > 0 } b && b != "0" ? () => PurgeBatchesClick(item) : null, false,
                "Remove this job's batches."));
        }

        // The copy entry is added after the kind's own entries so it always comes last.
        more.Add(copy);
        // RetryErrors reuses the Run action, and only for imaging or OCR jobs with errors. State
        // puts errors first, then a job that has run (its status text, or "Done" when the status
        // is empty), then "Not run yet". For example, last_run set with an empty status gives
        // "Done" with StepState.Done.
        job = new JobSpec
        {
            RunLabel = runLabel,
            RunTip = runTip,
            Run = run,
            RetryErrors = hadErrors && run != null && (kind == SetKinds.ImagingSet || kind == SetKinds.OcrSet) ? run : null,
            Check = () => CheckJob(kind, item),
            OpenOutput = OutputFolder(item) is { } output ? () => OpenFolder(output) : null,
            More = more,
            Locked = locked,
            State = hadErrors ? "Needs attention" : locked ? status.Length > 0 ? status : "Done" : "Not run yet",
            StateKind = hadErrors ? StepState.Failed : locked ? StepState.Done : StepState.NotStarted,
            Log = log,
            Documents = () => JobDocumentsTab(item, () => ShowJobDocuments(kind, item)),
            Errors = () => JobErrorsTab(item),
            History = () => JobHistoryTab(history),
        };

        return job;
    }

    // What a job did, as the steps it ran: one that didn't has nothing behind it, and one
    // that did shows its count and what came of it.
    private static IReadOnlyList<SetStep> JobSteps(SetKind kind, SetItem item)
    {
        // Gives "value noun" when the key has a value, else an empty string. For example,
        // image_count "120" gives "120 images".
        string N(string key, string noun) => item[key] is { Length: > 0 } value ? value + " " + noun : "";

        var ran = item["last_run"].Length > 0;
        // Unlike KindJob, errors here come from error_count alone; the status text plays no part.
        var hadErrors = item["error_count"] is { Length: > 0 } e && e != "0";

        // Production steps follow the flags. Stage shows, for example, "500 documents from 1 data
        // source" when doc_count is "500" and there is one source. Placeholders are added only
        // when the count isn't "0", with "1" giving the singular. Export shows the real number
        // range after a run, or the expected range while staged.
        if (kind == SetKinds.ProductionSet)
        {
            var staged = item.Flag("staged");
            var produced = item.Flag("produced");
            // Only the number of data sources is used, to word the Stage detail.
            var sources = ProductionSources.Read(item).Count;

            return
            [
                new SetStep("Stage", staged ? StepState.Done : StepState.NotStarted,
                    item["doc_count"] is { Length: > 0 } docs
                        ? $"{docs} documents from {sources:N0} data source{(sources == 1 ? "" : "s")}" : ""),
                new SetStep("Number and image", produced ? StepState.Done : StepState.NotStarted,
                    N("image_count", "images") + (item["placeholder_count"] is { Length: > 0 } placeholders && placeholders != "0"
                        ? ", " + item["placeholder_count"] + " " + (item["placeholder_count"] == "1" ? "placeholder" : "placeholders") : "")),
                new SetStep("Export", produced ? StepState.Done : StepState.NotStarted,
                    item["first_number"] is { Length: > 0 } first ? first + " - " + item["last_number"]
                        : staged && item["will_first"] is { Length: > 0 } willFirst ? "Will be " + willFirst + " - " + item["will_last"] : ""),
                new SetStep("Write numbers back",
                    item.Flag("written_back") ? StepState.Done : item["write_back"] == "No" ? StepState.Skipped : StepState.NotStarted, ""),
            ];
        }

        // Imaging and OCR share three steps. Only the middle step's label and count key differ,
        // with image_count for imaging and page_count for OCR.
        if (kind == SetKinds.ImagingSet || kind == SetKinds.OcrSet)
        {
            var imaging = kind == SetKinds.ImagingSet;
            return
            [
                new SetStep("Pick documents", ran ? StepState.Done : StepState.NotStarted, N("doc_count", "documents")),
                new SetStep(imaging ? "Make images" : "Read the pages",
                    hadErrors ? StepState.Failed : ran ? StepState.Done : StepState.NotStarted,
                    N(imaging ? "image_count" : "page_count", imaging ? "images" : "pages")),
                new SetStep("Errors", hadErrors ? StepState.Failed : ran ? StepState.Done : StepState.NotStarted,
                    item["error_count"] is { Length: > 0 } errors ? errors + " documents" : ran ? "None" : ""),
            ];
        }

        // The Terms step is always shown as Done, because a report's terms exist before any run.
        if (kind == SetKinds.SearchTermReport)
        {
            return
            [
                new SetStep("Terms", StepState.Done, CellText(kind, item, "term_count") + " terms"),
                new SetStep("Count hits", ran ? StepState.Done : StepState.NotStarted, N("hit_docs", "documents with hits")),
            ];
        }

        if (kind == SetKinds.BatchSet)
        {
            return
            [
                new SetStep("Pick documents", ran ? StepState.Done : StepState.NotStarted, N("doc_count", "documents")),
                new SetStep("Make batches", ran ? StepState.Done : StepState.NotStarted, N("batch_count", "batches")),
            ];
        }

        // Kinds with no steps of their own get an empty list, not null.
        return [];
    }

    // ---- what a job's console buttons do ----------------------------------------------------

    /// <summary>A copy of the item, opened to change.</summary>
    private void MakeCopyClick(SetKind kind, SetItem item)
    {
        // The store saves the copy and returns it. The kind's page is shown first so that opening
        // the copy lands on it.
        var copy = new ItemStore(_project).Copy(item);
        ShowPage(kind.Page, true);
        OpenKindItem(kind, copy);
    }

    /// <summary>A production's Run: staging locks in its documents first, and a staged one is produced.</summary>
    private void ProduceClick(SetItem item)
    {
        // The stored item is re-read because the captured one may predate staging. The captured
        // item is used only when the store has nothing under that id.
        var latest = new ItemStore(_project).Get(item.Id) ?? item;
        if (latest.Flag("staged")) StartProduction(latest);
        else StageProduction(latest);
    }

    private static void StopProduction(RunningProduction run) => run.Cancel.Cancel();

    /// <summary>Unstage: the data sources can be changed again.</summary>
    private void StageClick(SetItem item)
    {
        // Unstaging clears the status along with the staged flag, so the console falls back to
        // "Not run yet" or "Stopped" wording. Reopening rebuilds the page from the saved item.
        new ItemStore(_project).Save(item.With("staged", "No").With("status", ""), "Unstaged");
        ReopenKindItem(SetKinds.ProductionSet, item.Id);
    }

    /// <summary>
    /// The task is discarded, so this click returns at once and nothing here observes the task's
    /// result or failure.
    /// </summary>
    private void PreviewClick(SetItem item) => _ = PreviewProductionPage(item);

    private void ProductionDocumentsClick(SetItem item) => _ = ShowProductionDocuments(item);

    private void PackageClick(SetItem item)
    {
        // The history entry is written before the package window opens; that window is given no
        // item.
        new ItemStore(_project).AddHistory(item.Id, "Opened the package window");
        Package_Click(this, new RoutedEventArgs());
    }

    private void ClawBackClick(SetItem item) => NewClawback(item);

    /// <summary>Looks through a finished production's output.</summary>
    private void ViewProductionClick(string folder) =>
        new ProductionViewerWindow(Path.GetFileName(folder.TrimEnd('\\', '/')), folder) { Owner = this }.Show();

    /// <summary>A job's Run: an imaging or OCR job opens its tool on the job's documents, a search term report
    /// counts every term, a review batch makes its batches.</summary>
    private void CreateClick(SetKind kind, SetItem item, RoutedEventHandler tool, IReadOnlyCollection<object>? terms = null)
    {
        // With no open project, nothing happens.
        if (_project is null) return;
        var store = new ItemStore(_project);
        // Search term reports and review batches start their own asynchronous work and return,
        // with no history entry written here.
        if (kind == SetKinds.SearchTermReport)
        {
            _ = RunTermReport(item, pendingOnly: false);
            return;
        }
        if (kind == SetKinds.BatchSet)
        {
            _ = MakeBatches(item);
            return;
        }
        // The job's rows are put in _toolScope for the length of the tool call, labelled with the
        // name and count, for example "Job A (1,250)". The finally block clears it even when the
        // tool throws, so a later tool opened some other way doesn't inherit this job's documents.
        // When SourceRows gives null, the scope stays null.
        store.AddHistory(item.Id, "Opened the run window");
        var rows = SourceRows(_project, item["source"]);
        _toolScope = rows is null ? null : ($"{item.Name} ({rows.Length:N0})", rows);
        try { tool(this, new RoutedEventArgs()); }
        finally { _toolScope = null; }
    }

    /// <summary>Counts only the terms not counted yet.</summary>
    private void RunTermsClick(SetItem item) => _ = RunTermReport(item, pendingOnly: true);

    private void PurgeBatchesClick(SetItem item) => PurgeBatches(item);

    /// <summary>Shows a job's documents in the document list.</summary>
    private void ShowJobDocuments(SetKind kind, SetItem item)
    {
        // A production's documents come from all of its data sources, so it uses its own path;
        // other kinds show their one source's rows.
        if (_project is null) return;
        if (kind == SetKinds.ProductionSet)
        {
            _ = ShowProductionDocuments(item);
            return;
        }
        var rows = SourceRows(_project, item["source"]);
        // An unresolvable source shows an empty list instead of passing null on.
        _ = ShowRowsInList(rows ?? [], "documents of " + item.Name);
    }

    private static string OutputFolder(SetItem item)
    {
        // The keys are tried in this order, and the first one naming a folder that exists on disk
        // wins. When none does, the result is null and the console offers no open-output button.
        foreach (var key in new[] { "output_folder", "folder", "export_folder", "destination_folder" })
        {
            var folder = item[key];
            if (folder is { Length: > 0 }
                && Directory.Exists(folder))
                return folder;
        }
        return null;
    }

    /// <summary>
    /// The path is wrapped in quotes so that Explorer gets a folder with spaces as a single
    /// argument.
    /// </summary>
    private static void OpenFolder(string folder)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });

    // How many documents a job's data source covers right now, or null when it can't be
    // counted ahead.
    private long? SourceCount(string source)
    {
        // An empty source or "All documents" counts the whole grid. A saved search is counted only
        // when it has no words, by its conditions. Anything else, including a name that matches no
        // saved search, gives null, meaning the count isn't known ahead of a run.
        if (_project is null)
            return null;
        if (source.Length == 0 || source == "All documents")
            return _project.Grid.Count();

        if (source.StartsWith(SavedSearchPrefix, StringComparison.Ordinal))
        {
            // Only a search made of conditions alone is counted here.
            var word = source[SavedSearchPrefix.Length..];
            var saved = _project.SavedSearches.All().FirstOrDefault(s => s.Name == word);
            if (saved is { Words: null or "" })
                return _project.Grid.Count(saved.Conditions);
        }
        return null;
    }

    // A plain name for a job's data source, to say where a job's documents come from.
    private static string SourceName(string source) => source switch
    {
        "" or "All documents" => "all documents",
        _ when source.StartsWith(SavedSearchPrefix, StringComparison.Ordinal) => "the saved search " + source[SavedSearchPrefix.Length..],
        _ => source.ToLowerInvariant(),
    };

    // Checks that everything a job asks for is there and how many documents it covers,
    // and notes in the job's history that it was checked.
    private void CheckJob(SetKind kind, SetItem item)
    {
        // The problems found here end up both in the dialog and, as a count, in the history entry.
        var found = new List<string>();

        // A production works out its own documents, from every data source it has, as it
        // runs, so the documents it sends out can't be counted up here; it's checked
        // differently.
        if (kind == SetKinds.ProductionSet)
        {
            // What the settings page asks for and won't run without.
            foreach (var field in kind.Fields.Where(f => f.Required))
            {
                // A field the item never stored falls back to the kind's default. A value made
                // only of whitespace counts as empty.
                var value = item.Values.ContainsKey(field.Key) ? item[field.Key] : kind.Default(field.Key);
                if (value.Trim().Length == 0)
                    found.Add(field.Label.Trim() + " is empty.");
            }

            found.AddRange(ProductionProblems(item));

            var sources = ProductionSources.Read(item);
            // A null total means the sources can't be counted ahead, and the wording switches to
            // the sentence that promises the count at run time.
            var total = ProductionDocumentCount(sources);
            var covers = total is { } d
                ? $"It will produce {d:N0} documents from {sources.Count:N0} data source{(sources.Count == 1 ? "" : "s")}."
                : $"It will produce the documents its {sources.Count:N0} data sources find when it runs.";

            // History records only the outcome, for example "Checked: 2 problems", not the
            // problems themselves.
            new ItemStore(_project).AddHistory(item.Id, found.Count == 0 ? "Checked: ready to run" : $"Checked: {found.Count} problem{(found.Count == 1 ? "" : "s")}");

            if (found.Count == 0)
                IdDialog.Show(this, IdDialogKind.Information, "Ready to run", covers, "OK");
            else
                IdDialog.Show(this, IdDialogKind.Problem,
                    found.Count == 1 ? "One thing to fix before running" : $"{found.Count} things to fix before running",
                    covers, "OK", null, null, string.Join(Environment.NewLine, found));

            // The item is reopened after the dialog closes, so the page shows the new history
            // entry.
            ReopenKindItem(kind, item.Id);
            return;
        }

        // What the settings page asks for and won't run without.
        foreach (var field in kind.Fields.Where(f => f.Required))
        {
            var value = item.Values.ContainsKey(field.Key) ? item[field.Key] : kind.Default(field.Key);
            if (value.Trim().Length == 0)
                found.Add(field.Label.Trim() + " is empty.");
        }

        // The search behind a "saved search" data source: an old job may be drawing from
        // one that has been dropped since it ran.
        var source = item.Values.ContainsKey("source") ? item["source"] : kind.Default("source");
        // The name after the prefix must match a saved search exactly, since Name is compared with
        // ==.
        if (source.StartsWith(SavedSearchPrefix, StringComparison.Ordinal)
            && !_project.SavedSearches.All().Any(s => s.Name == source[SavedSearchPrefix.Length..]))
        {
            found.Add("The saved search " + source[SavedSearchPrefix.Length..] + " isn't in the workspace any more.");
        }

        // One store serves the lookups below and the history entry.
        var draw = new ItemStore(_project);

        // The profiles, placeholders and redaction sets it names, any of which may have
        // been deleted since.
        foreach (var field in kind.Fields.Where(f => f.From is ChoiceSource.ImagingProfiles
            or ChoiceSource.OcrProfiles or ChoiceSource.Placeholders or ChoiceSource.RedactionSets))
        {
            var name = item[field.Key];
            if (name.Length == 0)
                continue;

            // Any choice source other than the first three maps to redaction sets. The filter
            // above lets only that fourth one through.
            var list = field.From switch
            {
                ChoiceSource.ImagingProfiles => SetKinds.ImagingProfile,
                ChoiceSource.OcrProfiles => SetKinds.OcrProfile,
                ChoiceSource.Placeholders => SetKinds.Placeholder,
                _ => SetKinds.RedactionSet,
            };

            // Lookup is by the list kind's key and the stored name, so a renamed profile also
            // reports as missing.
            if (draw.Find(list.Key, name) is null)
                found.Add(field.Label.Trim() + ": " + name + " isn't in the workspace any more.");
        }

        // A count of zero is a problem. A null count, meaning it can't be counted ahead, is not.
        var count = SourceCount(source);
        var covers2 = count is { } n
            ? $"It will use {n:N0} documents from {SourceName(source)}."
            : $"It will use the documents {SourceName(source)} finds when it runs.";

        if (count == 0)
            found.Add($"There are no documents in {SourceName(source)}.");

        draw.AddHistory(item.Id, found.Count == 0 ? "Checked: ready to run" : $"Checked: {found.Count} problem{(found.Count == 1 ? "" : "s")}");

        if (found.Count == 0)
            IdDialog.Show(this, IdDialogKind.Information, "Ready to run", covers2, "OK");
        else
            IdDialog.Show(this, IdDialogKind.Problem,
                found.Count == 1 ? "One thing to fix before running" : $"{found.Count} things to fix before running",
                covers2, "OK", null, null, string.Join(Environment.NewLine, found));

        // The reopen comes after the dialog, as in the production branch.
        ReopenKindItem(kind, item.Id);
    }

    #endregion

    #region Tab content

    #region News the job made

    // How many documents a job draws from, with a way to show them in the document list.
    private FrameworkElement JobDocumentsTab(SetItem item, Action show)
    {
        // A missing source reads as all documents here, while CheckJob falls back to the kind's
        // default source.
        var source = item.Values.ContainsKey("source") ? item["source"] : "All documents";
        var count = SourceCount(source);

        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        // When the count is known, the line reads like "1,250 documents in all documents."; when
        // it isn't, the line names the source without a number.
        panel.Children.Add(Ui.Text(count is { } n ? $"{n:N0} documents in {SourceName(source)}." : "The documents in " + SourceName(source) + ".", size: 13));

        var showLink = Ui.Link("Show them in All documents", show, "Open them in the document list.");
        showLink.HorizontalAlignment = HorizontalAlignment.Left;
        showLink.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(showLink);

        return panel;
    }

    // The errors tab lists what the run stored, one per line, top of the list to the bottom.
    private static FrameworkElement JobErrorsTab(SetItem item)
    {
        var list = new ListBox { BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(list, "Errors");

        // Errors are stored newline-separated; trimming also strips a trailing carriage return,
        // and blank lines are dropped.
        var errors = item["errors"].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // When no list was stored but error_count says errors happened, the run's message stands
        // in as the one entry.
        if (errors.Count == 0 && item["error_count"] is { Length: > 0 } count && count != "0" && item["message"] is { Length: > 0 } message)
            errors.Add(message);

        foreach (var error in errors)
            list.Items.Add(error);

        // The disabled, muted entry keeps the list from looking blank when there are no errors.
        if (errors.Count == 0)
            list.Items.Add(new ListBoxItem { Content = "No errors.", Foreground = Ui.Muted, IsEnabled = false });

        return list;
    }

    private static FrameworkElement JobHistoryTab(IReadOnlyList<SetHistoryEntry> history)
    {
        // Rows keep the history's stored order, unlike the console log, which reverses it to put
        // the newest first. Each row is projected to a formatted When and the What text.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            ItemsSource = history.Select(h => new { When = When(h.When), h.What }).ToList(),
        };
        AutomationProperties.SetName(grid, "History");
        // When has a fixed width and What takes the remaining space.
        grid.Columns.Add(new DataGridTextColumn { Header = "When", Binding = new Binding("When"), Width = 190 });
        grid.Columns.Add(new DataGridTextColumn { Header = "What", Binding = new Binding("What"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        return grid;
    }

    #endregion

    /// <summary>
    /// IsChecked is a nullable bool, so comparing it with true treats an indeterminate toggle as
    /// off.
    /// </summary>
    private void FloatViewer_Click(object sender, RoutedEventArgs e)
        => FloatViewer(FloatViewerToggle.IsChecked == true);

    #endregion
}
