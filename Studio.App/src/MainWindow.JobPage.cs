using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Processing;

namespace Studio.App;

/// <summary>The parts of a processing job's page: its run, its cards, and the buttons of its side panel.</summary>
public partial class MainWindow
{
    /// <summary>The run the job made, if any.</summary>
    private ProcessingRunRecord? RunOf(ProcessingJobRecord job) =>
        job.RunId is { } id ? _project!.Processing.Runs().FirstOrDefault(new RunById { runId = id }.Matches) : null;

    /// <summary>The latest try of a run: itself, or the run that replaced it (errors tried again), going by name.</summary>
    private ProcessingRunRecord LatestTry(ProcessingRunRecord run) =>
        _project!.Processing.Runs().Where(new LaterRunByName { run = run }.Matches).MaxBy(r => r.Id) ?? run;

    /// <summary>A side panel group: its heading, then its buttons (a missing one is left out).</summary>
    private static StackPanel RunActions(string title, params System.Windows.Controls.Button?[] buttons)
    {
        var group = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        group.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), FontSize = 13.5, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var b in buttons)
            if (b != null) group.Children.Add(b);
        return group;
    }

    /// <summary>A side panel button; with no action it stays, off, and says why.</summary>
    private System.Windows.Controls.Button Button(string label, Action? act, string tip, bool primary = false, string? whyOff = null)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = label,
            Style = (Style)FindResource(primary && act != null ? "PrimaryButton" : "SecondaryButton"),
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6),
            IsEnabled = act != null,
            ToolTip = act == null && whyOff != null ? whyOff : tip,
        };
        ToolTipService.SetShowOnDisabled(button, true);
        AutomationProperties.SetName(button, label);
        if (act != null) button.Click += new ClickAction { act = act }.OnClick;
        return button;
    }

    private static TextBlock TextLine(string text) => new()
    {
        Text = text, Foreground = Ui.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
    };

    /// <summary>Where the job stands: its state, what happens next, each step, and the way to the jobs before and after it.</summary>
    private FrameworkElement JobStatusCard(JobStatus status, ProcessingSettings? settings, ProcessingSummary? summary,
        ProcessingRunRecord? run, int jobOrder, IReadOnlyList<JobStatus> jobs)
    {
        var (text, back, fore) = JobChip(status, summary);
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new Border
        {
            Background = Ui.Brush(back), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 2),
            Child = new TextBlock { Text = text, Foreground = Ui.Brush(fore), FontWeight = FontWeights.SemiBold },
        });
        if (jobOrder >= 0)
        {
            var nav = new JobNavigator { owner = this, all = jobs, index = jobOrder };
            if (jobOrder > 0) head.Children.Add(Ui.Link("Previous job", nav.Previous));
            if (jobOrder < jobs.Count - 1) head.Children.Add(Ui.Link("Next job", nav.Next));
        }
        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(Ui.Text(JobNextText(status, summary)));
        body.Children.Add(Ui.Pairs(JobStepStates(status, summary, run)
            .Select(s => (s.Label, (UIElement)Ui.Text(s.Detail, muted: s.State is StepState.NotStarted or StepState.Skipped)))));
        if (settings?.ProfileName is { Length: > 0 } profile) body.Children.Add(Ui.Text("Profile: " + profile, muted: true));
        return Ui.Card(status.Job.Name, body);
    }

    /// <summary>What the job read: each source and its custodian, with the documents each gave once it has run.</summary>
    private FrameworkElement JobSourcesCard(ProcessingSettings? settings, IReadOnlyList<ProcessingItemRecord> items, bool ran, Action process)
    {
        var body = new StackPanel();
        if (settings is null || settings.Sources.Count == 0)
            body.Children.Add(Ui.Text("The job's sources weren't kept.", muted: true));
        else
            body.Children.Add(Ui.Pairs(settings.Sources.Select(s => (s.Path, (UIElement)Ui.Text(
                (s.Custodian.Length > 0 ? s.Custodian : "No custodian")
                + (ran ? $" · {items.Count(i => i.DocId.Length > 0 && i.SourcePath.StartsWith(s.Path, StringComparison.OrdinalIgnoreCase)):N0} documents" : ""))))));
        body.Children.Add(Ui.Link("Process more files", process));
        return Ui.Card("Sources", body);
    }

    /// <summary>What didn't come in as documents, by kind, and the files that couldn't be read with why.</summary>
    private FrameworkElement JobLeftOutCard(ProcessingSummary summary, IReadOnlyList<ProcessingItemRecord> items, Action? showErrors)
    {
        var body = new StackPanel();
        body.Children.Add(Ui.Pairs(
        [
            ("Duplicates", Ui.Text(summary.Duplicates.ToString("N0"))),
            ("System files (NIST)", Ui.Text(summary.Nist.ToString("N0"))),
            ("Filtered out", Ui.Text(summary.Filtered.ToString("N0"))),
            ("Couldn't be read", Ui.Text(summary.Errors.ToString("N0"))),
        ]));
        var left = items.Where(i => i.DocId.Length == 0 && i.Reason.Length > 0).Take(200).ToList();
        if (left.Count > 0)
            body.Children.Add(new ListBox
            {
                MaxHeight = 260, Margin = new Thickness(0, 8, 0, 0),
                ItemsSource = left.Select(i => $"{i.FileName} — {i.Outcome}: {i.Reason}").ToList(),
            });
        if (showErrors != null) body.Children.Add(Ui.Link("Try errors again", showErrors));
        return Ui.Card("Left out", body);
    }

    /// <summary>How the job was set up, and when it was made, started, carried on and finished.</summary>
    private FrameworkElement JobSettingsCard(ProcessingSettings? settings, List<string> times)
    {
        var body = new StackPanel();
        if (settings is null)
            body.Children.Add(Ui.Text("The job's settings weren't kept.", muted: true));
        else
            body.Children.Add(Ui.Pairs(
            [
                ("DocIDs", Ui.Text($"{settings.DocIdPrefix}{settings.DocIdStart.ToString().PadLeft(settings.DocIdDigits, '0')} on")),
                ("Time zone", Ui.Text(settings.TimeZone)),
                ("Duplicates", Ui.Text(settings.Dedupe.ToString())),
                ("Leave out system files", Ui.Text(settings.DeNist ? "Yes" : "No")),
                ("OCR", Ui.Text(settings.Ocr ? "Yes" : "No")),
                ("Open archives", Ui.Text(settings.OpenArchives ? "Yes" : "No")),
                ("Dates", Ui.Text(settings.DateFrom is null && settings.DateTo is null ? "Any"
                    : $"{settings.DateFrom:d} to {settings.DateTo:d}")),
            ]));
        foreach (var line in times) body.Children.Add(Ui.Text(line, muted: true));
        return Ui.Card("Settings", body);
    }
}
