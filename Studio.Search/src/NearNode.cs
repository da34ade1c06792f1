/*
 * Positional record joining two query nodes with a Distance and flags InOrder and Exclude,
 * forwarding Position and Length.
 */
namespace Studio.Search;

public sealed record NearNode(QueryNode Left, QueryNode Right, int Distance, bool InOrder, bool Exclude, int Position, int Length) : QueryNode(Position, Length);
