using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Fluent;
using Studio.Search.Analytics;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    /// <summary>
    /// Post-ingestion analytics — threading and near-duplicate detection run
    /// as ordinary background jobs against an ingested case.
    /// </summary>
    private async Task RunAnalyticsJobAsync(AnalyticsKind kind, string path,
        IReadOnlyCollection<long> rows, double bar, string scopeText, string? scopeId)
    {
        var job = BeginJob(scopeText, scopeId);
        job.Kind = kind;
        var progress = new Progress<AnalyticsProgress>(p =>
        {
            job.Last = p;
            // A finished job or one no longer current must not overwrite the status bar, since
            // progress reports can arrive after completion or after another job started.
            if (!job.Finished && ReferenceEquals(_analyticsJob, job))
            {
                StatusText.Text = job.Status;
            }

            // Not only the status bar: a job finishing elsewhere must be
            // noticed wherever the user is, and this is what reaches them.
            job.Raise();
        });

        try
        {
            // The analysis opens its own connection to the same file.
            job.Summary = kind == AnalyticsKind.Threads
                ? (await Task.Run(() =>
                    EmailThreading.Run(path, rows, progress, job.Cancel.Token)).ConfigureAwait(true)).Describe()
                : (await Task.Run(() =>
                    NearDuplicates.Run(path, rows, bar, RecentCount, progress, job.Cancel.Token))
                    .ConfigureAwait(true)).Describe();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error: Summary stays null, so nothing is redrawn and the
            // status reports a stop.
            job.Stopped = true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
                                   or UnauthorizedAccessException
                                   or Microsoft.Data.Sqlite.SqliteException)
        {
            job.Error = $"{(kind == AnalyticsKind.Threads ? "The emails couldn't be threaded" : "Near-duplicates couldn't be found")}. {ex.Message}";
        }

        // Set before the final raise, so listeners see the job as done and later progress
        // callbacks leave the status bar alone.
        job.Finished = true;
        job.Raise();
        // The user may have closed or switched cases while the job ran; only the case the job
        // analysed is refreshed, otherwise its result would be drawn over another case.
        if (_project is not null && _project.FilePath == path)
        {
            if (job.Summary is string summary)
            {
                // The case changed, so the picture is redrawn from the file.
                await AfterFieldsChanged().ConfigureAwait(true);
                await AfterEdit(summary).ConfigureAwait(true);
                AppEventLog.Report(kind == AnalyticsKind.Threads ? "Email threads" : "Near-duplicates",
                    [(EventSeverity.Note, null, scopeText + ": " + summary)]);
                StatusText.Text = summary;
                Viewer.RelatedChanged();
            }
            else
            {
                // Without a summary the job failed or was stopped; an error message takes
                // precedence over the stopped text.
                StatusText.Text = job.Error ?? job.Name + " was stopped. Nothing was changed.";
            }
        }
    }

    /// <summary>The new current analytics job (one runs at a time).</summary>
    private AnalyticsJob BeginJob(string scopeText, string? scopeId) =>
        _analyticsJob = new AnalyticsJob { Scope = scopeText, ScopeId = scopeId };
}
