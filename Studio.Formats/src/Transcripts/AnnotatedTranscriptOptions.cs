using Studio.Core;

namespace Studio.Formats.Transcripts;

/// <summary>
/// Which of a matter's annotations go into a page-and-line copy, and how.
/// </summary>
public sealed record AnnotatedTranscriptOptions
{
    public bool Designations { get; init; } = true;
    public bool Notes { get; init; } = true;
    public bool Highlights { get; init; } = true;
    public bool ExhibitLinks { get; init; } = true;
    /// <summary>
    /// Limits the copy to pages that carry at least one of the chosen annotations.
    /// </summary>
    public bool MarkedPagesOnly { get; init; }
    public IReadOnlyCollection<long>? IssueIds { get; init; }
}
