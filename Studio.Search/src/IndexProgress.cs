namespace Studio.Search;

/// <summary>How far an index update has got.</summary>
/// <param name="Done">Documents that have been looked at.</param>
/// <param name="Total">Documents to look at.</param>
/// <param name="Indexed">Of those looked at, how many had their text read.</param>
/// <param name="Unchanged">Of those looked at, how many were already up to date.</param>
/// <param name="MissingText">Of those looked at, how many had no text behind
/// them.</param>
public sealed record IndexProgress(
    long Done,
    long Total,
    long Indexed,
    long Unchanged,
    long MissingText);
