namespace Studio.Qc;

/// <summary>
/// Runs a set of checks and gathers the results into a <see cref="QcReport"/>.
/// </summary>
public static class QcRunner
{
    /// <summary>Runs the given checks in order.</summary>
    public static QcReport Run(Studio.Core.Storage.Project project, IEnumerable<IQcCheck> checks,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default,
        string? profileName = null, int maxFindingsPerCheck = 100_000)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The checks are copied to a list once so the "Check i of n" count is known up front and
        // the sequence is enumerated only once.
        var list = checks.ToList();
        var ctx = new QcContext(project, progress, cancellationToken)
        {
            MaxFindingsPerCheck = maxFindingsPerCheck
        };
        var report = new QcReport
        {
            ProjectName  = project.Name,
            ProjectPath  = project.FilePath,
            ProfileName  = profileName,
            DocumentCount = project.Documents.Count,
            PageCount    = project.Documents.PageCount
        };

        for (int i = 0; i < list.Count; i++)
        {
            // Cancellation is checked between checks; a check that is already running has to
            // notice the token itself.
            if (cancellationToken.IsCancellationRequested)
            {
                report.Cancelled = true;
                break;
            }

            progress?.Report($"Check {i + 1} of {list.Count}: {list[i].Name}");
            try
            {
                report.Results.Add(list[i].Run(ctx));
            }
            catch (QcCancelledException qce)
            {
                // Keep what the check got to - a cancelled report with results is
                // far more useful than one that's simply empty.
                report.Results.Add(qce.Partial);
                report.Cancelled = true;
                break;
            }
            catch (OperationCanceledException)
            {
                // A check that stops on the token without partial results; the report
                // keeps the checks that finished before it.
                report.Cancelled = true;
                break;
            }
        }

        // A null message tells the progress listener the run is over, whether it finished or was
        // cancelled.
        progress?.Report(null);
        return report;
    }

    /// <summary>Runs on a background thread.</summary>
    public static Task<QcReport> RunAsync(Studio.Core.Storage.Project project, IEnumerable<IQcCheck> checks,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default,
        string? profileName = null) =>
        Task.Run(() => Run(project, checks, progress, cancellationToken, profileName), CancellationToken.None);

    /// <summary>Runs a saved profile's checks, in the order the profile lists them.</summary>
    public static QcReport Run(Studio.Core.Storage.Project project, QcProfile profile,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default) =>
        Run(project, profile.CreateChecks(), progress, cancellationToken, profile.Name);
}
