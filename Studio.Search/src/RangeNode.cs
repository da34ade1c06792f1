namespace Studio.Search;

/// <summary>
/// Represents a single inclusive range condition.
/// </summary>
/// <param name="Field">The case-sensitive field name.</param>
/// <param name="From">The inclusive lower boundary as written in the source query.</param>
/// <param name="To">The inclusive upper boundary as written in the source query.</param>
/// <param name="Position">The zero-based UTF-16 source start position.</param>
/// <param name="Length">The source length in UTF-16 characters.</param>
public sealed record class RangeNode(string Field, string From, string To, int Position, int Length) : QueryNode(Position, Length);
