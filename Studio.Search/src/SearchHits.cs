using System.Collections.Generic;

namespace Studio.Search;

/// <summary>What a search found, and what it had to look at to find it.</summary>
/// <param name="Query">The query as it was read, for showing back to a person.</param>
/// <param name="RowIds">The matching documents, best match first.</param>
/// <param name="Searched">How many documents were looked at.</param>
public sealed record SearchHits(string Query, IReadOnlyList<long> RowIds, long Searched)
{
    /// <summary>How many documents matched whatever <see cref="Query"/> asked
    /// for: <c>0</c> when nothing did.</summary>
    public int Count => RowIds.Count;
}
