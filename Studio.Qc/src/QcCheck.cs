using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Studio.Qc;

/// <summary>
/// A check with typed options. Implementations are small: declare the
/// options object and what to call it, then write <see cref="Execute"/> —
/// which emits findings and returns the summary line.
/// </summary>
public abstract class QcCheck<TOptions> : IQcCheck where TOptions : class, new()
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }

    /// <summary>The options this check reads. Set from JSON before the run; never null.</summary>
    public TOptions Options { get; set; } = new();

    /// <summary>
    /// The interface sees the typed options as a plain object; this keeps one instance behind both.
    /// </summary>
    object IQcCheck.Options => Options;

    /// <summary>Run the check: report into <paramref name="findings"/>, return the one-line summary shown when there are no findings.</summary>
    protected abstract string Execute(QcContext context, QcFindingSink findings);

    public virtual bool OnByDefault => true;

    public JsonObject SaveOptions() =>
        JsonSerializer.SerializeToNode(Options, QcJson.Options) as JsonObject ?? new JsonObject();

    public void LoadOptions(JsonObject json)
    {
        // Null or empty JSON resets to defaults rather than keeping the current options, and a
        // JSON null result does the same.
        Options = json is { Count: > 0 }
            ? JsonSerializer.Deserialize<TOptions>(json, QcJson.Options) ?? new TOptions()
            : new TOptions();
    }

    public QcCheckResult Run(QcContext context)
    {
        var sink = new QcFindingSink(Id, context.MaxFindingsPerCheck);
        var result = new QcCheckResult { CheckId = Id, CheckName = Name };
        var clock = Stopwatch.StartNew();
        try
        {
            context.Report(Name + "…");
            result.Summary = Execute(context, sink);
            // Only problems and warnings make a check fail; infos alone leave it Passed.
            result.Status = sink.Issues > 0 ? QcCheckStatus.FoundIssues : QcCheckStatus.Passed;
        }
        catch (OperationCanceledException)
        {
            result.Status = QcCheckStatus.Cancelled;
            result.Summary = "Stopped before it finished.";
            // The partial result is filled before throwing so the caller gets what was found up to
            // the stop from the exception.
            Fill(result, sink, clock);
            // This derives from OperationCanceledException, so code catching only that still sees
            // a stop.
            throw new QcCancelledException(result);
        }
        // Setup problems (an unknown field name) and I/O trouble mark THIS
        // check and let the run carry on: a finished report that is missing
        // one section is more use than no report, and the section says why.
        catch (Exception ex) when (ex is QcSetupException or IOException or UnauthorizedAccessException or InvalidDataException or KeyNotFoundException)
        {
            // Findings collected before the failure are still filled in below and reported with
            // the failed status.
            result.Status = QcCheckStatus.Failed;
            result.Error = ex.Message;
            result.Summary = "Couldn't run: " + ex.Message;
        }
        Fill(result, sink, clock);
        return result;
    }

    private static void Fill(QcCheckResult result, QcFindingSink sink, Stopwatch clock)
    {
        result.Findings = sink.Kept.ToArray();
        result.Tables = sink.Tables.ToArray();
        result.ProblemCount = sink.Problems;
        result.WarningCount = sink.Warnings;
        result.InfoCount = sink.Infos;
        result.Elapsed = clock.Elapsed;
    }
}

/// <summary>Thrown from a check that was stopped; carries what it found before it was told to stop.</summary>
internal sealed class QcCancelledException : OperationCanceledException
{
    public QcCancelledException(QcCheckResult partial) : base("The QC run was canceled.") => Partial = partial;
    public QcCheckResult Partial { get; }
}
