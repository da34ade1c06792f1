/*
 * Positional record pairing a Left and Right query node, forwarding Position and Length to
 * QueryNode.
 */
namespace Studio.Search;

public sealed record AndNotNode(QueryNode Left, QueryNode Right, int Position, int Length) : QueryNode(Position, Length);
