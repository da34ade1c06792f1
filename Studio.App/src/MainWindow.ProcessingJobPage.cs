/*
 * Builds the page for one background processing job and turns a job's record into the text and
 * colours that describe it. BuildProcessingJobPage reads the job's stored settings. For a
 * succeeded job it also reads the latest try of its run, the summary parsed from that run and the
 * run's items. It then builds one action per command, left null when the command doesn't apply,
 * and hands the same actions to both the side panel and the ribbon. JobChip, JobStepStates and
 * JobNextText each read the job's state, its pending "pause" or "stop" request and the interrupted
 * flag, with the summary when there is one. ReadJobSettings and JobTimes treat an empty stored
 * string as absent.
 */
namespace Studio.App;

using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Processing;
using Studio.Core.Storage;
using Studio.Core.Workspaces;

public partial class MainWindow
{
    /// <summary>
    /// The page for one processing job: its status, sources, what was left out and its
    /// settings, with the job's actions in a side panel and on the ribbon (Run, Results, New).
    /// </summary>
    private (FrameworkElement Content, IReadOnlyList<RibbonAction> Ribbon) BuildProcessingJobPage(JobStatus status, Action refresh)
    {
        ProcessingJobRecord job = status.Job;
        // Both null-forgiving operators assume an open, saved project; the file path is the key
        // for every BackgroundJobs call below.
        string path = _project!.FilePath!;
        ProcessingSettings? settings = ReadJobSettings(job);
        // Only a succeeded job looks up its run; if RunOf finds none, run stays null, and with it
        // the summary and the items below.
        ProcessingRunRecord? run = job.State == JobState.Succeeded ? RunOf(job) is { } r ? LatestTry(r) : null : null;
        ProcessingSummary? summary = run is null ? null : ProcessingSummary.FromJson(run.Summary);
        // Without a run the items list is empty, so the sources and left-out cards still get a
        // list.
        IReadOnlyList<ProcessingItemRecord> items = run is null ? [] : _project.Processing.Items(run.Id);

        // This job's place in the project's list of jobs.
        IReadOnlyList<JobStatus> jobs = BackgroundJobs.InProject(path);
        // FindIndex gives -1 when the job isn't in the project's list; that value goes to the
        // status card unchanged.
        int jobOrder = jobs.ToList().FindIndex(b => b.Job.Id == job.Id);
        bool done = job.State == JobState.Succeeded;
        // A failed job that can still resume is not over, so the panel offers Carry on instead of
        // Process more files; a canceled or succeeded job is always over.
        bool over = done || job.State == JobState.Canceled || job.State is JobState.Failed && !status.CanResume;
        // Each job command calls BackgroundJobs and then refresh, so the page is rebuilt from the
        // new status rather than patched.
        Action? resume = !status.CanResume ? null : () => { BackgroundJobs.Resume(path, job.Id); refresh(); };
        Action? pause = !status.CanPause ? null : () => { BackgroundJobs.Pause(path, job.Id); refresh(); };
        Action? stop = !status.CanStop ? null : () => { BackgroundJobs.Stop(path, job.Id); refresh(); };
        // Show the documents needs a summary with at least one document; a done job that brought
        // in nothing keeps this null.
        Action? showDocs = summary is { Documents: > 0 } ? () => ShowJobDocuments(job.Name, items) : null;
        Action? openReport = run is null ? null : () => OpenRunReport(run);
        // Retrying errors also needs an open workspace, besides a run and a summary with errors.
        Action? showErrors = run is not null && summary is { Errors: > 0 } && _workspace is not null ? () => RetryRunErrors(run, job.Id, job.Name) : null;
        // The folder is checked once, when the page is built; a folder made later only shows up
        // after a refresh.
        Action? output = run is not null && Directory.Exists(run.OutputFolder) ? () => OpenInShell(run.OutputFolder) : null;
        Action process = () => FromPage(Process_Click);
        // Removing is offered only when the job can't be stopped. It refreshes the job list first
        // and then closes the active tab, which is this page.
        Action? remove = !status.CanStop ? () => { BackgroundJobs.RemoveFrom(path, job.Id); RefreshJobs(); CloseTab(ActiveTab); } : null;
        List<string> times = JobTimes(job);

        // The body: the job's cards; the side panel: its actions.
        StackPanel body = new()
        {
            Margin = new(20, 16, 20, 20),
            MaxWidth = 1300,
        };
        body.Children.Add(JobStatusCard(status, settings, summary, run, jobOrder, jobs));
        body.Children.Add(JobSourcesCard(settings, items, run is not null, process));
        // The left-out card needs both a run and a summary that parsed, which only happens for a
        // succeeded job.
        if (run is not null && summary is not null)
        {
            body.Children.Add(JobLeftOutCard(summary, items, showErrors));
        }

        body.Children.Add(JobSettingsCard(settings, times));
        ScrollViewer mainScroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Tag = "JobBody",
        };
        StackPanel side = new()
        {
            Margin = new(16, 16, 16, 16),
        };
        // Done takes priority over over, because a done job is also over; the third line is for a
        // job still going.
        string nextTitle = done ? "Done. It runs on its own, so the next job can start any time."
                : over ? "Start a new processing job to bring these files in."
                : "It runs on its own, so you can keep working or close the workspace.";
        // whenDone is null for a done job, so the ?? fallbacks below give the reason a button is
        // off after success, e.g. "No documents came in." when showDocs is null.
        string? whenDone = done ? null : over ? "It didn't finish." : "It's still processing.";
        // The primary Run button is Carry on when resumable, otherwise Pause while not over,
        // otherwise Process more files; Stop is passed as null once the job is over.
        side.Children.Add(RunActions("Run",
            status.CanResume
                ? Button("Carry on", resume, "Carry on from where it stopped. Files already saved aren't done again.", primary: true)
                : !over
                    ? Button("Pause", pause, "Pause after the file it's on. Carry on later from where it stopped.", primary: true, whyOff: "It's already pausing or stopping.")
                    : Button("Process more files", process, "Start a new processing job. Its DocIDs carry on after this one's.", primary: true),
            !over ? Button("Stop", stop, "Stop it and take the documents it saved back out.", whyOff: "It's already stopping.") : null));
        side.Children.Add(TextLine(nextTitle));
        side.Children.Add(RunActions("Once it's done",
            Button("Show the documents", showDocs, "Show every document this job brought in, in the document list.", whyOff: whenDone ?? "No documents came in."),
            Button("Open the report", openReport, "The processing report (PDF): every setting, the counts, and every file left out with the reason.", whyOff: whenDone),
            Button("Try errors again", showErrors, "Try the files that couldn't be read again, with passwords you type.", whyOff: whenDone ?? "There are no errors to try again."),
            Button("Open the output folder", output, "Open the job's folder in the workspace: its report and the files kept for trying again.")));
        // Process more files appears here only while the Run group isn't already showing it as its
        // primary button; otherwise null is passed in its place.
        side.Children.Add(RunActions("More",
            (!over || status.CanResume
                ? Button("Process more files", process, "Start another processing job once this one is done.")
                : null)!,
            Button("History", () => IdDialog.Show(this, IdDialogKind.Information, "History of “" + job.Name + "”", $"{times.Count:N0} entries, oldest first.", "OK", null, null, string.Join(Environment.NewLine, times)), "When it was made, started, carried on and finished."),
            Button("Remove from the list", remove, "Take this job off the list. Its documents stay in the workspace.")));
        Border sidePanel = new()
        {
            Width = 250,
            Background = Brushes.White,
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new(1, 0, 0, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = side },
        };
        // Gives screen readers a name for the panel, which has no visible heading of its own.
        AutomationProperties.SetName(sidePanel, "Processing job actions");
        DockPanel root = new();
        // The side panel is added first and docked right, so mainScroll, the last child, takes the
        // remaining space.
        DockPanel.SetDock(sidePanel, Dock.Right);
        root.Children.Add(sidePanel);
        root.Children.Add(mainScroll);

        // The ribbon's Run action follows the job: carry on, start a new job, or pause.
        (string Label, string Glyph, string Tip, Action? Act) runAction = status.CanResume
            ? ("Carry on", "\uE768", "Carry on from where it stopped.", resume)
            : over
                ? ("Process more files", "\uE8F4", "Start a new processing job. Its DocIDs carry on after this one's.", process)
                : ("Pause", "\uE769", "Pause after the file it's on.", pause);
        // The first string of each entry is its ribbon group; the Run entry uses the same
        // three-way choice as the side panel, so both always offer the same command.
        IReadOnlyList<RibbonAction> ribbon =
        [
            new("Run", runAction.Label, runAction.Glyph, runAction.Tip, runAction.Act, true, null),
            new("Run", "Stop", "\uE711", "Stop it and take the documents it saved back out.", stop, false, null),
            new("Results", "Show the documents", "\uE8A5", "Show every document this job brought in.", showDocs, true, null),
            new("Results", "Open the report", "\uE9F9", "The processing report (PDF).", openReport, false, null),
            new("Results", "Try errors again", "\uE72C", "Try the files that couldn't be read again.", showErrors, false, null),
            new("New", "New processing job", "\uE710", "Bring in more folders, PSTs, ZIPs and files.", process, true, null),
        ];
        return (root, ribbon);
    }

    /// <summary>This job's settings, or null: old rows have none or unreadable settings.</summary>
    private static ProcessingSettings? ReadJobSettings(ProcessingJobRecord job)
    {
        // Jobs stored without settings come back as null without any parsing.
        if (job.Settings.Length == 0)
        {
            return null;
        }

        // Only JSON errors are turned into null; any other exception from parsing reaches the
        // caller.
        try
        {
            return ProcessingSettings.FromJson(job.Settings);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The job's history lines: made, started, every carry on, finished.</summary>
    private static List<string> JobTimes(ProcessingJobRecord job)
    {
        // Entries go in the order made, started, each carry on, finished, and any time field
        // stored as an empty string is left out.
        List<string> times = [];
        if (job.Created.Length > 0)
        {
            times.Add($"Made {When(job.Created)}.");
        }

        if (job.Started.Length > 0)
        {
            times.Add($"Started {When(job.Started)}.");
        }

        foreach (string resume in job.Resumes)
        {
            // A resume entry is "time|note". With a count of 2, only the first bar splits, so
            // "t|by hand|x" gives the note "by hand|x"; an entry without a bar or with an empty
            // note adds no " · " part.
            string[] parts = resume.Split('|', 2);
            times.Add($"Carried on {When(parts[0])}" + (parts.Length > 1 && parts[1].Length > 0 ? $" · {parts[1]}" : "") + ".");
        }

        if (job.Finished.Length > 0)
        {
            times.Add($"Finished {When(job.Finished)}.");
        }

        return times;
    }

    /// <summary>Text and colours (background, text) for the job's state chip: red when it needs
    /// attention, amber while it waits, runs, pauses or stops and when it's done with errors,
    /// grey when it was stopped, the brand colour when it's done.</summary>
    internal static (string Text, string Back, string Fore) JobChip(JobStatus status, ProcessingSummary? summary)
    {
        // A failure or interruption outranks every other state, including a pending pause or stop.
        if (status.Interrupted || status.Job.State == JobState.Failed)
        {
            return ("Needs attention", "DangerSoft", "Danger");
        }

        // A pause or stop request only counts while the job is still running; the job keeps the
        // Running state until the request takes effect.
        if (status.Job.State == JobState.Running && status.Job.Request == "pause")
        {
            return ("Pausing", "AmberSoft", "AmberText");
        }

        if (status.Job.State == JobState.Running && status.Job.Request == "stop")
        {
            return ("Stopping", "AmberSoft", "AmberText");
        }

        // The default arm covers Succeeded and any state not named above; errors in the summary
        // turn it amber instead of the brand colour.
        return status.Job.State switch
        {
            JobState.Queued or JobState.Running => (Proc, "AmberSoft", "AmberText"),
            JobState.Paused => ("Paused", "AmberSoft", "AmberText"),
            JobState.Canceled => ("Stopped", "LineLight", "TextMuted"),
            _ => summary is { Errors: > 0 } ? ("Done, with errors", "AmberSoft", "AmberText") : ("Done", "BrandSoft", "Brand"),
        };
    }

    /// <summary>The job's steps and where it stands: past steps done (once the job is done, with
    /// what each found), the current step running, paused or stopped, and the rest not yet
    /// (skipped when the job was stopped).</summary>
    internal static List<(string Label, Pages.StepState State, string Detail)> JobStepStates(JobStatus status, ProcessingSummary? summary, ProcessingRunRecord? run)
    {
        ProcessingJobRecord job = status.Job;
        // The stage is matched to a step title ignoring case; if nothing matches, current is -1,
        // so no step is current and every step is "Not yet" unless the job is done.
        int current = Array.FindIndex(ProcessingSteps, s => string.Equals(s.Title, job.Stage, StringComparison.OrdinalIgnoreCase));
        bool done = job.State == JobState.Succeeded;
        List<(string Label, Pages.StepState State, string Detail)> steps = [];
        for (int i = 0; i < ProcessingSteps.Length; i++)
        {
            string label = ProcessingSteps[i].Title;
            // A done job marks every step Done, whatever stage was stored last.
            if (done || i < current)
            {
                // Only a done job shows counts: with ItemsFound 1234, step 0 reads "1,234 found"
                // (N0 follows the current culture); without a summary, steps 0 to 2 fall back to
                // "Done".
                string detail = !done ? "Done"
                    : i switch
                    {
                        0 when summary is not null => $"{summary.ItemsFound:N0} found",
                        1 when summary is not null => $"{summary.Containers:N0} opened",
                        2 when summary is not null => $"{summary.Documents:N0} documents",
                        3 => run?.ReportName is { Length: > 0 } ? "Report ready" : "Done",
                        _ => "Done",
                    };
                steps.Add((label, Pages.StepState.Done, detail));
            }
            else if (i == current)
            {
                // With Total 20 and Done 5 this gives "5 of 20"; with no total it uses the step
                // text, and otherwise an empty string.
                string progress = job.Total > 0 ? $"{job.Done:N0} of {job.Total:N0}" : job.Step.Length > 0 ? job.Step : "";
                // The checks run in order: interrupted or failed gives Failed, canceled gives
                // Skipped, and paused stays Running with "Paused, 5 of 20"; otherwise it shows the
                // progress, or "Working" when there is none.
                steps.Add(status.Interrupted || job.State == JobState.Failed
                    ? (label, Pages.StepState.Failed, "Stopped here")
                    : job.State == JobState.Canceled ? (label, Pages.StepState.Skipped, "Stopped here")
                    : job.State == JobState.Paused ? (label, Pages.StepState.Running, "Paused" + (progress.Length > 0 ? ", " + progress : ""))
                    : (label, Pages.StepState.Running, progress.Length > 0 ? progress : "Working"));
            }
            else
            {
                // After a stop, steps the job never reached show as Skipped rather than still to
                // come.
                steps.Add((label, job.State == JobState.Canceled ? Pages.StepState.Skipped : Pages.StepState.NotStarted, "Not yet"));
            }
        }

        return steps;
    }

    /// <summary>The plain-English line for where the job is and what happens next.</summary>
    internal static string JobNextText(JobStatus status, ProcessingSummary? summary)
    {
        ProcessingJobRecord job = status.Job;
        if (status.Interrupted)
        {
            // Trailing dots in the message are trimmed before one is added, so "Disk full." reads
            // "It stopped before it finished: Disk full. Carry on picks up…".
            return "It stopped before it finished"
                + (job.Message.Length > 0 ? $": {job.Message.TrimEnd('.')}." : ".")
                + " Carry on picks up from where it stopped.";
        }

        // Switch arms match in order, so the pause and stop requests must come before the general
        // Running arm. The default covers Succeeded, with one sentence each for no summary, no new
        // documents, errors, or a clean run.
        return job.State switch
        {
            JobState.Running when job.Request == "pause" => "Pausing after the file it's on.",
            JobState.Running when job.Request == "stop" => "Stopping after the file it's on. The documents it saved are being taken back out.",
            JobState.Queued or JobState.Running => $"{status.StateText}{(job.Step.Length > 0 ? $": {job.Step.ToLower(System.Globalization.CultureInfo.CurrentCulture)}" : "")}{(job.Total > 0 ? $", {job.Done:N0} of {job.Total:N0}." : ".")} It runs on its own, so you can keep working or close the workspace.",
            JobState.Paused => "Paused. Carry on picks up from where it stopped.",
            JobState.Canceled => "It was stopped, and the documents it saved were taken back out. Start a new processing job to bring these files in.",
            JobState.Failed => job.Message.Length > 0 ? job.Message : "It stopped with a problem before it finished.",
            _ => summary is null
                ? "Done."
                : summary.Documents == 0
                    ? "Done. Nothing new came in: every file was a duplicate, a system file, filtered out or an error. The Left out and Errors tabs below say why."
                    : summary.Errors > 0
                        ? $"Done. {summary.Documents:N0} documents came in, and {FilterText.Count(summary.Errors, "file")} couldn't be read. Try errors again with passwords, or see why on the Errors tab below."
                        : $"Done. {summary.Documents:N0} documents came in" + (summary.FirstDocId.Length > 0 ? $", numbered {summary.FirstDocId} to {summary.LastDocId}" : "") + ". Show the documents to start on them.",
        };
    }
}
