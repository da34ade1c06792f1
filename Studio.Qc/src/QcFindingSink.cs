using System.Collections.Generic;

namespace Studio.Qc;

/// <summary>
/// What a running check writes its findings into. Findings themselves are
/// kept up to the check's limit; the counts run to the end, so a claim of
/// "74,000 gaps" is true even when the list shows three.
/// </summary>
public sealed class QcFindingSink
{
    private readonly string _checkId;
    private readonly int _max;
    private readonly List<QcFinding> _kept = new();
    private readonly List<QcTable> _tables = new();

    internal QcFindingSink(string checkId, int max)
    {
        _checkId = checkId;
        _max = max;
    }

    /// <summary>
    /// These counts keep rising after the kept list is full, so they may be far larger than the
    /// findings listed.
    /// </summary>
    public long Problems { get; private set; }
    public long Warnings { get; private set; }
    public long Infos { get; private set; }
    /// <summary>
    /// Infos are left out on purpose: a check that only reports infos still passes.
    /// </summary>
    public long Issues => Problems + Warnings;

    internal IReadOnlyList<QcFinding> Kept => _kept;
    internal IReadOnlyList<QcTable> Tables => _tables;

    /// <summary>A table to report with this check (a tally, a layout summary). Never limited; there are so few of them.</summary>
    public void Table(QcTable table) => _tables.Add(table);

    public void Add(QcSeverity severity, string message, string? docId = null, string? page = null, string? detail = null)
    {
        switch (severity)
        {
            case QcSeverity.Problem: Problems++; break;
            case QcSeverity.Warning: Warnings++; break;
            // Any severity other than Problem or Warning counts as an info.
            default: Infos++; break;
        }
        // Counting happens before this test, so a finding over the limit is tallied but dropped. A
        // limit of zero or less keeps none and still counts all.
        if (_kept.Count < _max)
            _kept.Add(new QcFinding(_checkId, severity, message) { DocId = docId, Page = page, Detail = detail });
    }

    public void Problem(string message, string? docId = null, string? page = null, string? detail = null) => Add(QcSeverity.Problem, message, docId, page, detail);
    public void Warning(string message, string? docId = null, string? page = null, string? detail = null) => Add(QcSeverity.Warning, message, docId, page, detail);
    public void Info(string message, string? docId = null, string? page = null, string? detail = null) => Add(QcSeverity.Info, message, docId, page, detail);
}
