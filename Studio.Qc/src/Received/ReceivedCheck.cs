using Microsoft.Data.Sqlite;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Qc.Received;

/// <summary>What a check of a received production found.</summary>
public sealed class ReceivedCheckResult
{
    public List<ReceivedProblem> Problems { get; } = new();
    public long Documents { get; set; }
    public long Pages { get; set; }
    public bool Cancelled { get; set; }
}

/// <summary>
/// Checks a received production: its volume is loaded, as it was loaded into the workspace, into a
/// scratch project of its own, the QC checks run over it, and the scratch project is thrown away.
/// Its agreed ranges are compared with the earlier productions of the same party, and the fields
/// agreed to be produced with the columns that came.
/// </summary>
public static class ReceivedCheck
{
    /// <summary>At most this many examples are kept for each problem.</summary>
    private const int Examples = 20;

    /// <param name="load">How to read the volume; null takes the production's own.</param>
    public static ReceivedCheckResult Run(ReceivedProduction production, IReadOnlyList<ReceivedProduction> earlier,
        IProgress<string>? progress, CancellationToken cancel, ReceivedLoad? load)
    {
        load ??= production.Load ?? throw new InvalidOperationException(production.Tag + " hasn't been loaded, so there is nothing to check.");
        var result = new ReceivedCheckResult();
        var path = Path.Combine(Path.GetTempPath(), "received-check-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var project = Project.Create(path, production.Tag))
            {
                progress?.Report("reading the load file");
                var settings = load.ToSettings();
                var import = Importer.Run(project, settings, null, cancel);
                result.Documents = project.Documents.Count;
                result.Pages = project.Documents.PageCount;
                if (import.Cancelled) { result.Cancelled = true; return result; }
                var bad = import.BadRecords.Select(b => $"Line {b.LineNumber:N0}: {b.Message}")
                    .Concat(import.Warnings.Select(w => $"Line {w.LineNumber:N0}: {w.Message}")).ToList();
                if (bad.Count > 0)
                    result.Problems.Add(Problem("Load file", "Lines of the load file that couldn't be read", bad.Count, bad, []));

                // Fields agreed to be produced that the volume doesn't carry.
                var columns = (import.Header ?? []).Concat(project.Fields.All.Select(f => f.Name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var missing = production.AgreedFields.Where(f => f.Trim().Length > 0 && !columns.Contains(f.Trim())).ToList();
                if (missing.Count > 0)
                    result.Problems.Add(Problem("Fields", "Fields agreed to be produced that aren't in the load file", missing.Count, missing, []));

                // The default checks, with the volume's own load files compared as `qc --dat --opt` does.
                var checks = QcChecks.CreateAll().Where(c => c.OnByDefault).ToList();
                foreach (var volume in checks.OfType<VolumeCheck>())
                    (volume.Options.DataFile, volume.Options.ImageLoadFile) = (settings.DataFile, settings.ImageFile);
                var report = QcRunner.Run(project, checks, progress, cancel);
                result.Cancelled = report.Cancelled;
                foreach (var check in report.Results.Where(c => c.ProblemCount + c.WarningCount > 0 || c.Error != null))
                {
                    var findings = check.Findings.Where(f => f.Severity != QcSeverity.Info).ToList();
                    result.Problems.Add(Problem(check.CheckName, check.Error ?? check.Summary,
                        check.Error != null ? 1 : (int)(check.ProblemCount + check.WarningCount),
                        findings.Select(f => (f.DocId is { } d ? d + ": " : "") + f.Message),
                        findings.Select(f => f.DocId).OfType<string>()));
                }
            }

            // Pages sent again: an agreed range shared with an earlier production of the same party.
            var overlaps = (from range in production.Ranges
                            from before in earlier
                            where before.Id != production.Id
                            from theirs in before.Ranges
                            where range.Overlaps(theirs)
                            select $"{range.FirstText} - {range.LastText} overlaps {before.Tag} ({theirs.FirstText} - {theirs.LastText})").ToList();
            if (overlaps.Count > 0)
                result.Problems.Add(Problem("Bates numbers", "Bates numbers already used in an earlier production", overlaps.Count, overlaps, []));
            return result;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            foreach (var file in new[] { path, path + "-wal", path + "-shm" })
            {
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }
    }

    private static ReceivedProblem Problem(string category, string issue, int count, IEnumerable<string> items, IEnumerable<string> docIds) => new()
    {
        Category = category,
        Issue = issue,
        Count = Math.Max(1, count),
        Items = items.Take(Examples).ToList(),
        DocIds = docIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
    };
}

/// <summary>Counts as a letter and the problems window write them.</summary>
public static class ReceivedWording
{
    public static string Count(int n) => n == 1 ? "1 instance" : $"{n:N0} instances";
}
