using System;
using System.Collections.Generic;
using System.Linq;

namespace Studio.Qc;

public static class QcSeverityExtensions
{
    public static string DisplayName(this QcSeverity severity) => severity switch
    {
        QcSeverity.Warning => "Warning",
        QcSeverity.Problem => "Problem",
        _ => "Info",
    };
}

/// <summary>One thing a check found, with where.</summary>
public sealed record QcFinding(string CheckId, QcSeverity Severity, string Message)
{
    /// <summary>The document it is about. Null when it is not about one document.</summary>
    public string? DocId { get; init; }

    /// <summary>The page it is on, where the check works per page. Null otherwise.</summary>
    public string? Page { get; init; }

    /// <summary>Extra context shown under the message. Optional.</summary>
    public string? Detail { get; init; }
}

/// <summary>One check's part of the report.</summary>
public sealed class QcCheckResult
{
    public required string CheckId { get; init; }
    public required string CheckName { get; init; }
    public QcCheckStatus Status { get; internal set; }
    public string Summary { get; internal set; } = "";
    public IReadOnlyList<QcFinding> Findings { get; internal set; } = Array.Empty<QcFinding>();
    public IReadOnlyList<QcTable> Tables { get; internal set; } = Array.Empty<QcTable>();

    /// <summary>Why the check could not run (an unknown field name, an unreadable folder list). Null when it ran.</summary>
    public string? Error { get; internal set; }

    /// <summary>Findings counted. May be more than the findings kept (the per-check limit, 100,000 by default).</summary>
    public long ProblemCount { get; internal set; }
    public long WarningCount { get; internal set; }
    public long InfoCount { get; internal set; }
    public long TotalFindings => ProblemCount + WarningCount + InfoCount;

    /// <summary>Findings counted but not kept to report (over the limit).</summary>
    public long NotListed => TotalFindings - Findings.Count;

    internal TimeSpan Elapsed { get; set; }

    /// <summary>
    /// Anything not Passed, FoundIssues or Failed reads "Stopped", which is what Cancelled shows.
    /// </summary>
    public static string Describe(QcCheckStatus status) => status switch
    {
        QcCheckStatus.Passed => "Passed",
        QcCheckStatus.FoundIssues => "Found issues",
        QcCheckStatus.Failed => "Couldn't run",
        _ => "Stopped",
    };
}

/// <summary>Everything a QC run produced. Results are in the order the checks ran.</summary>
public sealed class QcReport
{
    /// <summary>The project's name at the time.</summary>
    public required string ProjectName { get; init; }
    public required string ProjectPath { get; init; }
    public string? ProfileName { get; init; }
    /// <summary>
    /// Local time of when the report object was made, unless set.
    /// </summary>
    public DateTime RunAt { get; init; } = DateTime.Now;

    public long DocumentCount { get; init; }

    /// <summary>Total printed pages QC read.</summary>
    public long PageCount { get; init; }

    public List<QcCheckResult> Results { get; } = new();

    /// <summary>True when the user cancelled the run part way; the results so far are still here.</summary>
    public bool Cancelled { get; internal set; }

    public IEnumerable<QcFinding> AllFindings => Results.SelectMany(r => r.Findings);
    public long ProblemCount => Results.Sum(r => r.ProblemCount);
    public long WarningCount => Results.Sum(r => r.WarningCount);
    public long InfoCount => Results.Sum(r => r.InfoCount);

    /// <summary>True only when every check that ran found nothing, and none of them could not run.</summary>
    public bool Passed => !Cancelled && Results.All(r => r.Status == QcCheckStatus.Passed);

    /// <summary>One line saying what the run found.</summary>
    public string Describe()
    {
        if (Results.Count == 0) return Cancelled ? "QC stopped before any check ran." : "No checks were run.";
        // Problems and warnings are always named, even at zero ("0 problems"); infos are not in
        // this line.
        var counts = new List<string> { Count(ProblemCount, "problem"), Count(WarningCount, "warning") };
        var failed = Results.Count(r => r.Status == QcCheckStatus.Failed);
        if (failed > 0) counts.Add(Count(failed, "check") + " couldn't run");
        return (Cancelled ? "QC stopped before it finished" : $"QC finished: {Count(Results.Count, "check")} run")
               + "; " + string.Join(", ", counts) + ".";
    }

    /// <summary>
    /// Only exactly one takes the singular; zero uses the plural, as in "0 checks".
    /// </summary>
    internal static string Count(long n, string noun) => n == 1 ? "1 " + noun : $"{n:N0} {PluralOf(noun)}";

    /// <summary>Plural of a word, for the small set the reports use.</summary>
    private static string PluralOf(string noun) =>
        noun.EndsWith('y') && noun.Length > 1 && !"aeiou".Contains(noun[^2]) ? noun[..^1] + "ies"
        : noun.EndsWith('s') || noun.EndsWith("sh", StringComparison.Ordinal) || noun.EndsWith("ch", StringComparison.Ordinal) || noun.EndsWith('x')
            ? noun + "es"
            : noun + "s";
}

/// <summary>A summary table a check reports with its findings (page totals, layout summary).</summary>
public sealed record QcTable(string Title, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows)
{
    public string? Note { get; init; }
}

/// <summary>Thrown by a check when the project does not have what the check needs (an unknown field name). The message is the whole of what is shown as that check's result.</summary>
public sealed class QcSetupException : Exception
{
    public QcSetupException(string message) : base(message) { }
}
