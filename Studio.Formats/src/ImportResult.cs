namespace Studio.Formats;


/// <summary>
/// What an import actually did, in enough detail to tell the user the truth
/// about it: how many rows were lost and why, what was warned about, how many
/// attached files could not be found, and whether it finished or was stopped.
/// </summary>
public sealed class ImportResult
{
    public long Added { get; internal set; }
    public long Updated { get; internal set; }
    public long Pages { get; internal set; }
    public long UnresolvedParents { get; internal set; }
    public long MissingFiles { get; internal set; }

    public List<BadRecord> BadRecords { get; } = new();
    public List<LoadFileProblem> Warnings { get; } = new();
    /// <summary>
    /// Starts empty rather than null, so readers can walk it without checking.
    /// </summary>
    public IReadOnlyList<ResourceCount> Resources { get; internal set; } = Array.Empty<ResourceCount>();

    /// <summary>
    /// Null until a header has been read.
    /// </summary>
    public string[]? Header { get; internal set; }
    public bool Cancelled { get; internal set; }

    /// <summary>One short clause per thing worth saying, for whatever message summarises the import.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Added > 0) { parts.Add($"{Added:N0} added"); }
        if (Updated > 0) { parts.Add($"{Updated:N0} updated"); }
        if (Pages > 0) { parts.Add($"{Pages:N0} pages"); }
        // Counts the rows kept in BadRecords, so a row only shows here once it has been added to
        // that list.
        if (BadRecords.Count > 0) { parts.Add($"{BadRecords.Count:N0} not brought in"); }
        // Says "Nothing was brought in" when no clause applies, even if the result was cancelled
        // or has warnings or missing files, since only these four counts are looked at.
        return parts.Count == 0 ? "Nothing was brought in" : string.Join(", ", parts);
    }
}

/// <summary>
/// What the load file said there were, and what actually became of them, so
/// the user can see where the difference went.
/// </summary>
public sealed record ResourceCount(string What, long InLoadFile, long Done, long Updated, long Problems);
