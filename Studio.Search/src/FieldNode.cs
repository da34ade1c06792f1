/*
 * Positional record wrapping one Inner query node under a Field string, forwarding Position and
 * Length.
 */
namespace Studio.Search;

public sealed record FieldNode(string Field, QueryNode Inner, int Position, int Length) : QueryNode(Position, Length);
