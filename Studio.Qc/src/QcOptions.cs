namespace Studio.Qc;

/// <summary>Which hash to recompute when verifying native files.</summary>
public enum HashSource
{
    /// <summary>Prefer a field mapped as a hash named for the algorithm, then any hash field, then the file.</summary>
    Automatic,

    /// <summary>Always use a specific field.</summary>
    Field,

    /// <summary>Always hash the native file itself.</summary>
    NativeFile,
}

/// <summary>How seriously a check should be taken.</summary>
public enum QcSeverity
{
    /// <summary>Worth knowing; not a defect in the production.</summary>
    Info,

    /// <summary>Unusual, and often harmless — but worth a look.</summary>
    Warning,

    /// <summary>A genuine problem with the production.</summary>
    Problem,
}

/// <summary>How a quality-control run ended.</summary>
public enum QcCheckStatus
{
    /// <summary>Ran to the end and found nothing.</summary>
    Passed,

    /// <summary>Ran to the end and found problems.</summary>
    FoundIssues,

    /// <summary>Stopped part way — the load file could not be read, or the run was cancelled.</summary>
    Failed,

    /// <summary>
    /// Stopped by the user pressing Cancel. Problems found before that point are kept and can
    /// be filed at the case, which is why a cancelled run still reports its results.
    /// </summary>
    Cancelled,
}
